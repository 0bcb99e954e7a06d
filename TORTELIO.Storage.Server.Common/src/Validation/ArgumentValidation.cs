/*
 * Guard methods that throw ArgumentNullException or ArgumentException, naming the argument, when a
 * value is null, empty, blank, negative, non-positive, unequal, an empty Guid or an undeclared
 * enum value. The string checks build on each other, so the whitespace check also rejects null and
 * empty strings. The exception messages are in Russian.
 */
using System;

namespace TORTELIO.Storage.Server.Common.Validation
{
    public static class ArgumentValidation
  {
    public static void ThrowIfNull(object toValidate, string argumentName)
    {
      if (toValidate == null)
        throw new ArgumentNullException(argumentName);
    }

    public static void ThrowIfNullOrEmpty(string toValidate, string argumentName)
    {
      // Null throws ArgumentNullException before the empty check runs.
      ThrowIfNull(toValidate, argumentName);
      if (toValidate == string.Empty)
        throw new ArgumentException("Значение " + argumentName + " не может NUll или быть пустым.", argumentName);
    }

    public static void ThrowIfNullOrWhiteSpace(string toValidate, string argumentName)
    {
      ThrowIfNullOrEmpty(toValidate, argumentName);
      // Trim removes any Unicode whitespace, so a value of only tabs or line breaks also fails.
      if (string.IsNullOrEmpty(toValidate.Trim()))
        throw new ArgumentException("Значение " + argumentName + " не может быть пробельным символом.", argumentName);
    }

    public static void ThrowIfNegative(long toValidate, string argumentName)
    {
      if (toValidate < 0L)
        throw new ArgumentException("Значение " + argumentName + " должно быть 0 или больше.", argumentName);
    }

    /// <summary>
    /// ThrowIfNegative accepts 0 and this method rejects it. Both take long, so int arguments widen
    /// without loss.
    /// </summary>
    public static void ThrowIfZeroOrNegative(long toValidate, string argumentName)
    {
      if (toValidate <= 0L)
        throw new ArgumentException("Значение " + argumentName + " должно быть больше 0.", argumentName);
    }

    public static void ThrowIfNotEquals(long first, long second, string argumentName)
    {
      if (first != second)
        throw new ArgumentException("Значения " + argumentName + " должны быть равны.", argumentName);
    }
      
    public static void ThrowIfEmpty(Guid toValidate, string argumentName)
    {
      if (toValidate == Guid.Empty)
        throw new ArgumentException("Значение " + argumentName + " не может быть пустым.", argumentName);
    }

    public static void ThrowIfNotDefined(Enum toValidate, string argumentName)
    {
      // A null argument makes GetType throw NullReferenceException. Enum.IsDefined accepts only
      // declared values, so a flags combination that is not itself declared, or a number cast to
      // the enum, is rejected.
      var type = toValidate.GetType();

      if (!Enum.IsDefined(type, toValidate))
        throw new ArgumentException(string.Format("Значение '{0}' не определено в перечислении {1}.", toValidate, type), argumentName);
    }
  }
}
