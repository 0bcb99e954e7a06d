/*
 * Registers storage services in an Autofac ContainerBuilder and chooses between two sets of
 * repository registrations using the static IsMs flag. Each of the three extension methods first
 * adds the registrations that both sets share, then calls either the Ms or the Ps variant of
 * itself. IsMs is read when a method runs, so the host must set it before calling these methods.
 * Changing it afterwards does not alter a builder that has already been filled.
 */
using System;
using Autofac;
using TORTELIO.Payments.Services;
using TORTELIO.Storage.Server.Dal.Impl.Departments;
using TORTELIO.Storage.Server.Services.Impl.FileStorages;
using TORTELIO.Storage.Server.Services.Impl.Settings;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Dal.Export.CommunityServer;
using TORTELIO.Storage.Server.Dal.Import;
using TORTELIO.Storage.Server.Services.Impl.Events;
using TORTELIO.Storage.Server.Services.Events;
using Microsoft.Extensions.Internal;

namespace TORTELIO.Storage.HostBase
{
    public static class RepositoryLoad
    {
        public static bool IsLocalFs = false;
        public static bool IsS3 = false;
        /// <summary>
        /// These public mutable statics default to false, so unless the host sets IsMs, every
        /// method here takes the Ps branch.
        /// </summary>
        public static bool IsMs = false;
        public static void ChatServiceRepository(this ContainerBuilder builder)
        {
            // SingleInstance makes Autofac create one object per container on first resolve and
            // hand that same object to every consumer, so these factories and the clock are shared
            // across threads.
            builder.RegisterType<FolderLocalStorageFactory>().As<IFolderLocalStorageFactory>().SingleInstance();
            builder.RegisterType<FileLocalStorageFactory>().As<IFileLocalStorageFactory>().SingleInstance();
            builder.RegisterType<SystemClock>().As<ISystemClock>().SingleInstance();

            if (IsMs)
                builder.ChatServiceRepositoryMs();
            else
                builder.ChatServiceRepositoryPs();

        }

        public static void SettingsLoad(this ContainerBuilder builder)
        {
            if (IsMs)
                builder.SettingsLoadMs();
            else
                builder.SettingsLoadPs();
        }

        public static void RegisterRepository(this ContainerBuilder builder)
        {
            builder.RegisterType<CalDavMapperService>().As<ICalDavMapperService>().SingleInstance();
            builder.RegisterType<DavCalendarService>().As<IDavCalendarService>().SingleInstance();
            builder.RegisterType<CsSettingsRepository>().As<ICsSettingsRepository>().SingleInstance();
            builder.RegisterType<CommunityServerRepository>().As<ICommunityServerRepository>().SingleInstance();
            if (IsMs)
                builder.RegisterRepositoryMs();
            else
            {
                // obsolete DateTime config
                AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
                // AppContext switches apply to the whole process and Npgsql reads this one when it
                // handles timestamps, so the switch is set before any repository from the Ps set
                // can run; the Ms branch leaves it unset.
                builder.RegisterRepositoryPs();
            }
        }
    }
}
