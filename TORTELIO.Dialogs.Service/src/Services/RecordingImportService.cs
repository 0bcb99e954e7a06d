/*
 * Moves finished call recordings into their chats. Each pass takes a batch of pending recordings
 * and asks the call service for their egress state, then waits, marks the row failed, or imports
 * the file. Import uploads the local file into the recording starter's folder for the chat in the
 * documents service and creates read and edit links. It then delivers a message with the file
 * attached, authored by that starter. The row is then marked imported with the new message id, and
 * the local file may be deleted. Errors tied to the recording mark it failed, while network,
 * cancellation and database errors leave it pending for the next pass.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Npgsql;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Solnolix;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Переносит записи звонков в чаты.
/// Запись лежит на локальном диске LiveKit: файл загружается в папку чата в документах solnolix
/// и отправляется в чат через DeliverAsync сообщением с вложением.
/// </summary>
public sealed class RecordingImportService
{
    /// <summary>Сколько записей обрабатывается за один проход.</summary>
    const int BatchSize = 10;

    // Если запись так и не завершилась за это время, она считается сбойной.
    static readonly TimeSpan MaxWait = TimeSpan.FromHours (12);

    readonly ICallLinkRepository _recordings;
    readonly IDialogsRepository _repository;
    readonly IKs24Documents _documents;
    /// <summary>
    /// The call and message services and the options are resolved from this provider on each pass
    /// instead of through the constructor.
    /// </summary>
    readonly IServiceProvider _services;
    readonly ILogger<RecordingImportService> _logger;

    public RecordingImportService (
        ICallLinkRepository recordings,
        IDialogsRepository repository,
        IKs24Documents documents,
        IServiceProvider services,
        ILogger<RecordingImportService> logger)
    {
        _recordings = recordings ?? throw new ArgumentNullException (nameof (recordings));
        _repository = repository ?? throw new ArgumentNullException (nameof (repository));
        _documents = documents ?? throw new ArgumentNullException (nameof (documents));
        _services = services ?? throw new ArgumentNullException (nameof (services));
        _logger = logger ?? throw new ArgumentNullException (nameof (logger));
    }

    /// <summary>Имя файла записи, понятное участникам, показано в плеере и в папке.</summary>
    public static string RecordingFileName (DateTime startedAt) =>
        string.Format (CultureInfo.InvariantCulture, "Запись звонка {0:yyyy-MM-dd HH-mm}.mp4", startedAt);

    /// <summary>Обработать записи, чей egress уже завершился. Возвращает число перенесённых.</summary>
    public async Task<int> ProcessAsync (CancellationToken cancellationToken)
    {
        // If either service is not registered or RecordingsPath is blank, the pass does nothing
        // and returns 0; missing options fall back to a default LiveKitOptions.
        var calls = _services.GetService<ICallExtrasService> ();
        var messages = _services.GetService<IMessageService> ();
        var options = _services.GetService<IOptions<DialogsOptions>> ()?.Value?.LiveKit
            ?? new LiveKitOptions ();
        if (calls is null || messages is null || string.IsNullOrWhiteSpace (options.RecordingsPath))
            return 0;

        var imported = 0;
        // At most BatchSize (10) rows are taken per call, so a larger backlog is worked off over
        // several passes.
        var pendingRows = await _recordings.GetPendingImportsAsync (BatchSize, cancellationToken)
            .ConfigureAwait (false);
        foreach (var recording in pendingRows) {
            // Exception types outside both filters below are not caught here and end the pass,
            // propagating to the caller.
            try {
                var egress = await calls.GetEgressAsync (recording.EgressId, cancellationToken)
                    .ConfigureAwait (false);

                // A running egress stays pending; it is marked failed only once StartedAt is more
                // than MaxWait (12 hours) behind the current UTC time, so a recording started 13
                // hours ago fails while one started 2 hours ago is checked again next pass.
                if (egress.IsActive) {
                    // Запись ещё идёт; сбойной она помечается, только если тянется дольше MaxWait.
                    if (DateTime.UtcNow - recording.StartedAt > MaxWait)
                        await _recordings.MarkFailedAsync (
                                recording.EgressId, "Запись не завершилась", DateTime.UtcNow,
                                cancellationToken)
                            .ConfigureAwait (false);
                    continue;
                }
                // An egress that is neither active nor complete is treated as a final failure, and
                // egress.Error is stored as the reason.
                if (!egress.IsComplete) {
                    await _recordings.MarkFailedAsync (
                            recording.EgressId, egress.Error,
                            DateTime.UtcNow, cancellationToken)
                        .ConfigureAwait (false);
                    continue;
                }

                var messageId = await ImportAsync (recording, egress, messages, cancellationToken)
                    .ConfigureAwait (false);
                // The row is marked imported only after DeliverAsync has returned, so a failure
                // anywhere in ImportAsync never records a message id.
                await _recordings.MarkImportedAsync (
                        recording.EgressId, messageId, DateTime.UtcNow, cancellationToken)
                    .ConfigureAwait (false);
                // The file is removed only after the row is marked imported, and TryDelete only
                // logs its own IO or access errors, so a leftover file does not turn an imported
                // recording into a failed one.
                if (options.DeleteRecordingAfterImport)
                    TryDelete (egress.LocalPath!);
                imported++;
            } catch (Exception ex) when (ex is DialogsException or DialogsKs24Exception
                                             or IOException or UnauthorizedAccessException) {
                // Сбой самой записи: помечаем её, чтобы не повторять при каждом обходе.
                _logger.LogError (ex,
                    "Диалоги: запись {EgressId} чата {ChatId} не перенесена в чат",
                    recording.EgressId, recording.ChatId);
                // The exception text becomes the failure reason, and the row is no longer returned
                // as pending.
                await _recordings.MarkFailedAsync (
                        recording.EgressId, ex.Message, DateTime.UtcNow, cancellationToken)
                    .ConfigureAwait (false);
            } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                              or NpgsqlException) {
                // Связь или база оборвались на середине. Запись не помечается
                // и будет повторена при следующем обходе.
                _logger.LogWarning (ex,
                    "Диалоги: состояние записи {EgressId} не получено, повтор позже",
                    recording.EgressId);
            }
        }
        return imported;
    }

    /// <summary>
    /// Положить файл записи в папку чата на solnolix и отдать в чат сообщением-документом.
    /// Папка чата создаётся при первой записи.
    /// </summary>
    async Task<long> ImportAsync (
        RecordingRow recording, EgressResult egress, IMessageService messages,
        CancellationToken cancellationToken)
    {
        // Both checks throw DialogsException, which ProcessAsync treats as a final failure of this
        // recording.
        var chat = await _repository.GetChatAsync (recording.ChatId, cancellationToken).ConfigureAwait (false)
            ?? throw DialogsException.NotFound ("Чат удалён");
        // The starter must still be a member, because the folder, upload, links and message are
        // all created in that user's name.
        if (await _repository.GetMemberAsync (recording.ChatId, recording.StartedBy, cancellationToken)
                .ConfigureAwait (false) is null)
            throw DialogsException.BadRequest ("Начавший запись больше не в чате");

        // There is one folder per chat and starter; it is created on the first recording and
        // reused afterwards.
        var folderId = await _repository.GetChatFolderAsync (
                recording.ChatId, recording.StartedBy, cancellationToken)
            .ConfigureAwait (false);
        if (folderId is null) {
            // The folder is named after the chat title, or "Чат " plus the chat id when the title
            // is blank.
            var folderName = string.IsNullOrWhiteSpace (chat.Title)
                ? string.Format (CultureInfo.InvariantCulture, "Чат {0}", chat.Id)
                : chat.Title!;
            var newFolderId = await _documents.CreateChatFolderAsync (
                    recording.StartedBy, folderName, cancellationToken)
                .ConfigureAwait (false);
            // From here on the id returned by SetChatFolderAsync is used, not the id of the folder
            // just created.
            var storedFolderId = await _repository.SetChatFolderAsync (
                    recording.ChatId, recording.StartedBy, newFolderId, cancellationToken)
                .ConfigureAwait (false);
            folderId = storedFolderId;
        }

        AttachmentDto document;
        // The stream is opened on LiveKit's local path and disposed as soon as the upload ends,
        // before ProcessAsync may delete the file.
        await using (var stream = File.OpenRead (egress.LocalPath!)) {
            document = await _documents.UploadAsync (
                    new DocumentUpload {
                        OwnerId = recording.StartedBy,
                        ChatId = recording.ChatId,
                        ChatTitle = chat.Title,
                        FileName = RecordingFileName (recording.StartedAt),
                        MimeType = "video/mp4",
                        Content = stream,
                    }, folderId.Value, cancellationToken)
                .ConfigureAwait (false);
        }
        // The read and edit link ids are stored on the attachment below.
        var links = await _documents.CreateLinksAsync (
                recording.StartedBy, document.DocumentId!.Value, cancellationToken)
            .ConfigureAwait (false);

        // The message is posted as the recording starter with a fixed caption and the uploaded
        // document as its only attachment.
        var message = await messages.DeliverAsync (
                new NewMessage {
                    ChatId = recording.ChatId,
                    AuthorId = recording.StartedBy,
                    Kind = MessageKinds.Message,
                    Text = "🎥 Запись звонка",
                    Attachments = new[] {
                        new AttachmentRow {
                            // The attachment copies the stored document's file data and links.
                            // Duration is converted to whole milliseconds, with the fraction
                            // dropped and a cap at int.MaxValue; 90.5 seconds gives 90500, and an
                            // unknown duration stays null.
                            FileId = document.FileId,
                            Name = document.Name,
                            Size = document.Size,
                            MimeType = document.MimeType,
                            DurationMs = egress.Duration == null
                                ? null
                                : (int) Math.Min (int.MaxValue, egress.Duration.Value.TotalMilliseconds),
                            DocumentId = document.DocumentId,
                            ReadUid = links.ReadUid,
                            EditUid = links.EditUid,
                        },
                    },
                }, cancellationToken)
            .ConfigureAwait (false);
        // The id of the delivered message is what ProcessAsync records on the recording row.
        return message.Id;
    }

    void TryDelete (string path)
    {
        try {
            // Only IO and access errors are caught and logged here; any other exception
            // propagates.
            File.Delete (path);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            _logger.LogWarning (ex, "Диалоги: файл записи {Path} не удалён после переноса в чат", path);
        }
    }
}
