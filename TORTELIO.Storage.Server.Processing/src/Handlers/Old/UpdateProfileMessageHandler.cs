/*
 * Handles a profile update for a user in two independent steps. When the new profile has a
 * non-empty name, that name is written into the stored recommendations for the user's id. The
 * user's contact is then loaded, by contact id 0 if none is set, and if it is found it is
 * published in an IndexingContactMessage on the bus. An empty name skips only the first step.
 */
using System.Collections.Generic;
using Bralanor.Msa.Common.Services.MessageHandling;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Contacts;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Server.Processing.Handlers.Old
{
    public sealed class UpdateProfileMessageHandler : IMessageHandler<UpdateProfileMessage>
    {
        private readonly IBusManager _busManager;
        private readonly IContactRepository _contactRepository;
        private readonly IChatUserRecommendationRepository _chatUserRecommendationRepository;

        public UpdateProfileMessageHandler(
            IBusManager busManager,
            IContactRepository contactRepository,
            IChatUserRecommendationRepository chatUserRecommendationRepository)
        {
            _busManager = busManager;
            _contactRepository = contactRepository;
            _chatUserRecommendationRepository = chatUserRecommendationRepository;
        }

        public void Handle(UpdateProfileMessage message)
        {
            if (!string.IsNullOrEmpty(message.NewProfile.Name))
                _chatUserRecommendationRepository.UpdateName(message.User.Id, message.NewProfile.Name);

            var contact = _contactRepository.Get(message.User.ContactId.GetValueOrDefault());
            if (contact != null)
                _busManager.Publish(new IndexingContactMessage
                {
                    Contacts = new List<Contracts.Entities.Contact> { contact }
                });
        }
    }
}
