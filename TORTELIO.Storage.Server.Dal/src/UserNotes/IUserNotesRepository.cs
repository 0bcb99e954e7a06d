/*
 * Declares getting a user's UserNote by user id and updating it.
 */
using System;
using TORTELIO.Storage.Server.Dal.UserNotes.Entities;

namespace TORTELIO.Storage.Server.Dal.UserNotes
{
    public interface IUserNotesRepository
    {
        UserNote Get(long userId);

        void Update(UserNote userNote);
    }
}
