namespace TORTELIO.Pages.Service.Impl.Common
{
    /// <summary>
    /// Маскирует адрес для обращений: оставляет 1-й символ и домен ("s***@example.com"), чтобы
    /// в ответе не торчал чужой адрес, но обращение можно было связать. Без домена — только 1-й
    /// символ, холостой ввод не светит целиком (B4). Общий для всех обращений, чтобы адрес и код
    /// сообщения шли ОДНОЙ схемой.
    /// </summary>
    internal static class EmailMask
    {
        public static string Mask(string email)
        {
            // Null, empty or whitespace input comes back unchanged.
            if (string.IsNullOrWhiteSpace(email)) return email;

            int at = email.IndexOf('@', StringComparison.Ordinal);
            return at > 0 ? email[..1] + "***" + email[at..] : email[..1] + "***";
        }
    }
}
