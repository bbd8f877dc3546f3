/*
 * Signs the plugin in to the front system with a PIN held in a constant and returns the resulting
 * credentials. It logs a warning when authentication is refused and still passes the failure on to
 * the caller.
 */
using System;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.TorvoNia.Common
{
    internal static class OperationServiceExtensions
    {
        private const string Pin = "PLUGIN_USER_PIN";

        /// <summary>
        /// Авторизовывается в системе по PIN пользователя. В случае ошибки логгирует информацию.
        /// </summary>
        /// <param name="operationService">Сервис операций.</param>
        /// <returns>Результат аутентификации.</returns>
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            try
            {
                return operationService.AuthenticateByPin(Pin);
            }
            catch (Exceptions.AuthenticationException)
            {
                PluginContext.Log.Warn("Cannot authenticate. Check pin for plugin user.");
                // A bare throw keeps the original stack trace, so callers must handle the failure
                // themselves; the log line only adds a hint.
                throw;
            }
        }
    }
}
