/*
 * Reads UserAccess:Token once, at construction, from an optional appsettings.json in the
 * application's base directory, with reloading off; HandPayment compares incoming tokens with it.
 */
using Microsoft.Extensions.Configuration;
using System;

namespace Payments.Services
{
    public sealed class UserAccessConfiguration : IUserAccessConfiguration
    {
        public UserAccessConfiguration()
        {
            // установка конфигурации
            var builder = new ConfigurationBuilder()
                // установка пути к текущему каталогу
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                // получаем конфигурацию из файла appsettings.json
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);

            var configuration = builder.Build();

            var ua = configuration.GetSection("UserAccess");
            // When the file, section or key is missing, Token stays null, and HandPayment then
            // rejects every request because it also rejects empty tokens.
            string token = ua?.GetSection("Token")?.Value;

            Token = token;
        }

        public string Token { get; set; }

    }
}
