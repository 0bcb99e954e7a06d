namespace TORTELIO.Storage.Server.Api.Host.Common
{
	// One-value answers and log data of the controllers: the value under Value.

	public class ApiTextValue<T>
	{
		public ApiTextValue(T value) => Value = value;

		public T Value { get; }
	}

	public class Service<T>
	{
		public Service(T value) => Value = value;

		public T Value { get; }
	}

	public class LogoutUrlValue<T>
	{
		public LogoutUrlValue(T value) => Value = value;

		public T Value { get; }
	}

	public class ActionLogValue<T>
	{
		public ActionLogValue(T value) => Value = value;

		public T Value { get; }
	}

	/// <summary>
	/// A body with no fields, for answers that have nothing to say.
	/// </summary>
	public class EmptyResponse
	{
	}
}
