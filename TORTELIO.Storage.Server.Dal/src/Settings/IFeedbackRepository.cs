/*
 * Declares saving one Feedback and listing Feedback matching a FeedbackRequest.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Dal.Settings
{
    public interface IFeedbackRepository
    {
        Feedback Save(Feedback entity);

        List<Feedback> Get(FeedbackRequest entity);
    }
}
