/*
 * Base class for providers that run their work through Execute wrappers, which log an exception's
 * message through the shared Logger and then rethrow it with `throw;`, keeping its stack trace. A
 * null delegate is a no-op that yields default. Only the synchronous Func overload can swallow
 * errors: with throwException false, it logs and then returns default(T).
 */
using MFiles.VAF.Configuration.Logging;
using System;
using System.Threading.Tasks;

namespace Zalnomex.API.Client.OpenId.Model
{
	public abstract class ProviderBase
	{
		public ILogger Logger;

		protected ProviderBase(ILogger logger)
		{
			Logger = logger;
		}

		protected T Execute<T>(Func<T> func, bool throwException = true)
		{
			try
			{
				return func != null ? func.Invoke() : default(T);
			}
			catch (Exception exception)
			{
				Logger.Error($"{exception.Message}");

				if (throwException)
				{
					throw;
				}
				else
				{
					return default(T);
				}
			}
		}

		protected async Task<T> Execute<T>(Func<Task<T>> func)
		{
			try
			{
				var result = func != null ? await func.Invoke() : default(T);
				return result;
			}
			catch (Exception exception)
			{
				Logger.Error($"{exception.Message}");
				throw;
			}
		}

		protected async Task Execute(Func<Task> func)
		{
			try
			{
				if (func == null)
				{
					return;
				}

				await func.Invoke();
			}
			catch (Exception exception)
			{
				Logger.Error($"{exception.Message}");
				throw;
			}
		}

		protected void Execute(Action action)
		{
			try
			{
				if (action != null)
				{
					action.Invoke();
				}
			}
			catch (Exception exception)
			{
				Logger.Error($"{exception.Message}");
				throw;
			}
		}
	}
}
