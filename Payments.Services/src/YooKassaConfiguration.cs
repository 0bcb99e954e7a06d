using System;
using Microsoft.Extensions.Configuration;

namespace Payments.Services
{
    /// <summary>
    /// Настройки yookassa
    /// </summary>
    public sealed class YooKassaConfiguration
    {
        /// <summary>
        /// The file is read once here. Reload only affects the built configuration object, not
        /// these copied values.
        /// </summary>
        public YooKassaConfiguration()
        {
           // установка конфигурации
            var builder = new ConfigurationBuilder()
                // установка пути к текущему каталогу
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                // получаем конфигурацию из файла appsettings.json
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
           
            var configuration = builder.Build();

            var yk = configuration.GetSection("YooKassa");

            // The redirect address is used as a format string: {0} is filled with the order id.
            RedirectUrl = yk.GetSection("RedirectUrl")?.Value 
                          ?? "https://payment.example/Payment?OrderId={0}";
            // ShopId stays 0 when it is not set. A value that is not an integer throws during
            // construction.
            var shopId = yk.GetSection("ShopId");
            if (shopId != null && shopId.Value != null)
            {
                ShopId = int.Parse(shopId.Value);
            }
            SecretCode = yk.GetSection("SecretCode")?.Value;
        }

        /// <summary>
        /// Получить идентификатор магазина
        /// </summary>
        public int ShopId { get; set; }

        /// <summary>
        /// Пароль магазина
        /// </summary>
        public string SecretCode { get; set; }


        /// <summary>
        /// Адрес оплаты
        /// </summary>
        public string RedirectUrl { get; set; }
    }
}
