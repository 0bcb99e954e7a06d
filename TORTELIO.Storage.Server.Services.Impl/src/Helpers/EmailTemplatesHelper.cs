/*
 * Builds absolute image URLs for notification emails by appending fixed relative paths to base
 * URLs read from message settings, and picks the logo variant from the deployment type that
 * SaasHelper reports.
 */
using TORTELIO.Storage.Server.Common;
using System;

namespace TORTELIO.Storage.Server.Services.Impl.Helpers
{
    public static class EmailTemplatesHelper
    {
        /// <summary>
        /// These paths start with a slash and are concatenated as is, so a base URL ending in a
        /// slash yields a doubled slash.
        /// </summary>
        private static string logo = "/source/shared/logo-r7.png";
        private static string saasLogo = "/source/shared/logo-r7space.png";

        public static string EmailLogo(this IMessageSettingsService messageSettingsService)
        {
            var url = messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault)
                + (SaasHelper.IsSaas(messageSettingsService) ? saasLogo : logo);

            return url;
        }

        private static String _projectIcon = "/source/shared/icon-projects-mail.svg";

        public static string GetProjectsLogo(this IMessageSettingsService messageSettingsService)
        {
            return messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault) + _projectIcon;
        }
    }
}
