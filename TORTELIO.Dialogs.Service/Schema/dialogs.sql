-- Tables of the dialogs service (008) in the storage database. Times are UTC in "timestamp"
-- columns. DialogMessages is partitioned by month of "CreatedAt"; the monthly partitions are
-- created by the service (DialogsRepository.EnsureMessagePartitionAsync). Safe to run again.
SET client_min_messages = warning;

CREATE TABLE IF NOT EXISTS public."DialogChats" (
    "Id" bigserial PRIMARY KEY,
    "CustomerId" integer NOT NULL DEFAULT 0,
    "Type" smallint NOT NULL,
    "Title" text,
    "Description" text,
    "OwnerId" bigint NOT NULL,
    "DirectKey" text,
    "IsForum" boolean NOT NULL DEFAULT false,
    "IsDeleted" boolean NOT NULL DEFAULT false,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    "UpdatedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    "LastMessageId" bigint,
    "LastMessageAt" timestamp
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_DialogChats_DirectKey" ON public."DialogChats" ("CustomerId", "DirectKey") WHERE "DirectKey" IS NOT NULL;

CREATE TABLE IF NOT EXISTS public."DialogMembers" (
    "Id" bigserial PRIMARY KEY,
    "ChatId" bigint NOT NULL,
    "UserId" bigint NOT NULL,
    "Role" smallint NOT NULL DEFAULT 0,
    "LastReadMessageId" bigint NOT NULL DEFAULT 0,
    "LastDeliveredMessageId" bigint NOT NULL DEFAULT 0,
    "ClearedBeforeId" bigint NOT NULL DEFAULT 0,
    "IsArchived" boolean NOT NULL DEFAULT false,
    "IsMarkedUnread" boolean NOT NULL DEFAULT false,
    "IsMuted" boolean NOT NULL DEFAULT false,
    "MutedUntil" timestamp,
    "IsPinned" boolean NOT NULL DEFAULT false,
    "DraftText" text,
    "DraftUpdatedAt" timestamp,
    "JoinedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    UNIQUE ("ChatId", "UserId")
);
CREATE INDEX IF NOT EXISTS "IX_DialogMembers_UserId" ON public."DialogMembers" ("UserId");

CREATE TABLE IF NOT EXISTS public."DialogMessages" (
    "Id" bigserial NOT NULL,
    "ChatId" bigint NOT NULL,
    "AuthorId" bigint NOT NULL,
    "BotName" text,
    "Kind" smallint NOT NULL DEFAULT 0,
    "Text" text NOT NULL DEFAULT '',
    "ReplyToId" bigint,
    "ThreadRootId" bigint,
    "ThreadReplyCount" integer NOT NULL DEFAULT 0,
    "LastThreadReplyAt" timestamp,
    "ForwardedFromAuthorId" bigint,
    "ForwardedFromChatId" bigint,
    "HasAttachments" boolean NOT NULL DEFAULT false,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    "EditedAt" timestamp,
    "DeletedAt" timestamp,
    PRIMARY KEY ("Id", "CreatedAt")
) PARTITION BY RANGE ("CreatedAt");
CREATE INDEX IF NOT EXISTS "IX_DialogMessages_Id" ON public."DialogMessages" ("Id");
CREATE INDEX IF NOT EXISTS "IX_DialogMessages_ChatId" ON public."DialogMessages" ("ChatId", "Id");

CREATE TABLE IF NOT EXISTS public."DialogAttachments" (
    "Id" bigserial PRIMARY KEY,
    "MessageId" bigint NOT NULL,
    "ChatId" bigint NOT NULL,
    "Kind" smallint NOT NULL DEFAULT 0,
    "FileId" bigint NOT NULL,
    "DocumentId" bigint,
    "Name" text,
    "MimeType" text,
    "Size" bigint NOT NULL DEFAULT 0,
    "Width" integer,
    "Height" integer,
    "DurationMs" integer,
    "Waveform" text,
    "ReadUid" text,
    "EditUid" text
);
CREATE INDEX IF NOT EXISTS "IX_DialogAttachments_MessageId" ON public."DialogAttachments" ("MessageId");
CREATE INDEX IF NOT EXISTS "IX_DialogAttachments_ChatId" ON public."DialogAttachments" ("ChatId");

CREATE TABLE IF NOT EXISTS public."DialogMentions" (
    "MessageId" bigint NOT NULL,
    "ChatId" bigint NOT NULL,
    "UserId" bigint NOT NULL,
    PRIMARY KEY ("MessageId", "UserId")
);

CREATE TABLE IF NOT EXISTS public."DialogReactions" (
    "MessageId" bigint NOT NULL,
    "UserId" bigint NOT NULL,
    "Emoji" text NOT NULL,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    PRIMARY KEY ("MessageId", "UserId", "Emoji")
);

CREATE TABLE IF NOT EXISTS public."DialogPins" (
    "ChatId" bigint NOT NULL,
    "MessageId" bigint NOT NULL,
    "PinnedBy" bigint NOT NULL,
    "PinnedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    PRIMARY KEY ("ChatId", "MessageId")
);

CREATE TABLE IF NOT EXISTS public."DialogCalls" (
    "MessageId" bigint PRIMARY KEY,
    "ChatId" bigint NOT NULL,
    "CallerId" bigint NOT NULL,
    "IsVideo" boolean NOT NULL DEFAULT false,
    "Status" smallint NOT NULL,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    "AnsweredAt" timestamp,
    "EndedAt" timestamp
);

CREATE TABLE IF NOT EXISTS public."DialogChatFolders" (
    "ChatId" bigint NOT NULL,
    "UserId" bigint NOT NULL,
    "DirectoryId" bigint NOT NULL,
    PRIMARY KEY ("ChatId", "UserId")
);

CREATE TABLE IF NOT EXISTS public."DialogFolders" (
    "Id" bigserial PRIMARY KEY,
    "UserId" bigint NOT NULL,
    "Title" text NOT NULL,
    "Emoji" text,
    "Position" smallint NOT NULL DEFAULT 0,
    "ChatIds" bigint[],
    "IncludeDirect" boolean NOT NULL DEFAULT false,
    "IncludeGroups" boolean NOT NULL DEFAULT false,
    "IncludeChannels" boolean NOT NULL DEFAULT false,
    "OnlyUnread" boolean NOT NULL DEFAULT false,
    "ExcludeMuted" boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS public."DialogBlocks" (
    "UserId" bigint NOT NULL,
    "BlockedUserId" bigint NOT NULL,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    PRIMARY KEY ("UserId", "BlockedUserId")
);

-- Defaults match PeopleService: do-not-disturb 22:00-08:00 on every day, off; last seen shown.
CREATE TABLE IF NOT EXISTS public."DialogUserSettings" (
    "UserId" bigint PRIMARY KEY,
    "DndEnabled" boolean NOT NULL DEFAULT false,
    "DndFrom" smallint NOT NULL DEFAULT 1320,
    "DndTo" smallint NOT NULL DEFAULT 480,
    "DndDays" smallint NOT NULL DEFAULT 127,
    "ShowLastSeen" boolean NOT NULL DEFAULT true,
    "StatusEmoji" text,
    "StatusText" text,
    "StatusUntil" timestamp,
    "LastSeenAt" timestamp
);

CREATE TABLE IF NOT EXISTS public."DialogPolls" (
    "MessageId" bigint PRIMARY KEY,
    "ChatId" bigint NOT NULL,
    "Question" text NOT NULL,
    "IsAnonymous" boolean NOT NULL DEFAULT true,
    "IsMultiple" boolean NOT NULL DEFAULT false,
    "IsClosed" boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS public."DialogPollOptions" (
    "Id" bigserial PRIMARY KEY,
    "MessageId" bigint NOT NULL,
    "Position" smallint NOT NULL,
    "Text" text NOT NULL
);

CREATE TABLE IF NOT EXISTS public."DialogPollVotes" (
    "MessageId" bigint NOT NULL,
    "OptionId" bigint NOT NULL,
    "UserId" bigint NOT NULL,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    PRIMARY KEY ("MessageId", "OptionId", "UserId")
);

-- "Attachments" holds the prepared attachment rows as JSON text.
CREATE TABLE IF NOT EXISTS public."DialogScheduledMessages" (
    "Id" bigserial PRIMARY KEY,
    "ChatId" bigint NOT NULL,
    "AuthorId" bigint NOT NULL,
    "Text" text NOT NULL DEFAULT '',
    "ReplyToId" bigint,
    "ThreadRootId" bigint,
    "Attachments" text,
    "MentionIds" bigint[],
    "SendAt" timestamp NOT NULL,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now())
);
CREATE INDEX IF NOT EXISTS "IX_DialogScheduledMessages_SendAt" ON public."DialogScheduledMessages" ("SendAt");

CREATE TABLE IF NOT EXISTS public."DialogReminders" (
    "Id" bigserial PRIMARY KEY,
    "UserId" bigint NOT NULL,
    "ChatId" bigint NOT NULL,
    "MessageId" bigint NOT NULL,
    "RemindAt" timestamp NOT NULL,
    "FiredAt" timestamp,
    UNIQUE ("UserId", "MessageId")
);

CREATE TABLE IF NOT EXISTS public."DialogCallLinks" (
    "Code" text PRIMARY KEY,
    "ChatId" bigint NOT NULL,
    "CreatedBy" bigint NOT NULL,
    "ExpiresAt" timestamp NOT NULL
);

CREATE TABLE IF NOT EXISTS public."DialogRecordings" (
    "EgressId" text PRIMARY KEY,
    "ChatId" bigint NOT NULL,
    "MessageId" bigint,
    "StartedBy" bigint NOT NULL,
    "FilePath" text,
    "StartedAt" timestamp NOT NULL DEFAULT timezone('utc', now()),
    "StoppedAt" timestamp,
    "ImportedAt" timestamp,
    "Error" text
);

CREATE TABLE IF NOT EXISTS public."DialogWebhooks" (
    "Id" bigserial PRIMARY KEY,
    "ChatId" bigint NOT NULL,
    "Name" text NOT NULL,
    "Command" text,
    "Token" text NOT NULL UNIQUE,
    "OutgoingUrl" text,
    "CreatedBy" bigint NOT NULL,
    "CreatedAt" timestamp NOT NULL DEFAULT timezone('utc', now())
);
