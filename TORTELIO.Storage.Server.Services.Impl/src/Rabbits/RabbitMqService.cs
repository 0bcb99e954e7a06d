/*
 * Wraps an IBusManager behind the IRabbitMqService interface. Each method forwards straight to the
 * bus manager and adds no logic of its own.
 */
using System.Collections.Generic;
using Bralanor.Msa.RabbitMq.Core.Interfaces;

namespace TORTELIO.Storage.Server.Services.Impl.Rabbits
{
	public class RabbitMqService : TORTELIO.Storage.Server.Common.IRabbitMqService
	{
		private readonly IBusManager _busManager;

		public RabbitMqService(IBusManager busManager)
		{
			_busManager = busManager;
		}

		public List<TMessage> GetMessages<TMessage>(string queueName)
		{
			return _busManager.GetMessageExchange<TMessage>(queueName);
		}

		/// <summary>
		/// Send and Publish both call IBusManager.Publish, so they behave the same here.
		/// </summary>
		public void Send<TMessage>(TMessage message) where TMessage : class
		{
			_busManager.Publish(message);
		}

		public void Publish<TMessage>(TMessage message) where TMessage : class
		{
			_busManager.Publish(message);
		}
	}
}
