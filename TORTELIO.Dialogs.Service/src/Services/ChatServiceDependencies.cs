/*
 * Parameter object that gathers everything ChatService and MessageService need: the repository,
 * assembler, user and storage clients, event publisher, people repository, bot command queue,
 * options and two loggers. Each service then takes a single constructor argument. The constructor
 * rejects any null dependency with ArgumentNullException, so every property is non-null after
 * construction. The properties are get-only and never reassigned.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Options;
using TORTELIO.Dialogs.Service.Solnolix;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Everything ChatService and MessageService take, resolved once from the container.
/// </summary>
public sealed class ChatServiceDependencies
{
    public ChatServiceDependencies(IDialogsRepository repository, IMessageAssembler assembler, IUserDirectory users,
        IKs24Client solnolix, IKs24Documents documents, IDialogEventPublisher events, IPeopleRepository people,
        BotCommandQueue botCommands, IOptions<DialogsOptions> options, ILogger<ChatService> logger,
        ILogger<MessageService> messageLogger)
    {
        Repository = repository ?? throw new ArgumentNullException(nameof(repository));
        Assembler = assembler ?? throw new ArgumentNullException(nameof(assembler));
        Users = users ?? throw new ArgumentNullException(nameof(users));
        Solnolix = solnolix ?? throw new ArgumentNullException(nameof(solnolix));
        Documents = documents ?? throw new ArgumentNullException(nameof(documents));
        Events = events ?? throw new ArgumentNullException(nameof(events));
        People = people ?? throw new ArgumentNullException(nameof(people));
        BotCommands = botCommands ?? throw new ArgumentNullException(nameof(botCommands));
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        MessageLogger = messageLogger ?? throw new ArgumentNullException(nameof(messageLogger));
    }

    public IDialogsRepository Repository { get; }

    public IMessageAssembler Assembler { get; }

    public IUserDirectory Users { get; }

    public IKs24Client Solnolix { get; }

    public IKs24Documents Documents { get; }

    public IDialogEventPublisher Events { get; }

    public IPeopleRepository People { get; }

    public BotCommandQueue BotCommands { get; }

    /// <summary>
    /// The IOptions wrapper is kept rather than its Value, so DialogsOptions is read only where it
    /// is used.
    /// </summary>
    public IOptions<DialogsOptions> Options { get; }

    /// <summary>
    /// Two loggers with different category types are carried. Each service then logs under its own
    /// category even though both are built from this one object.
    /// </summary>
    public ILogger<ChatService> Logger { get; }

    public ILogger<MessageService> MessageLogger { get; }
}
