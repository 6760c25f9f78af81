/*
 * Gets platform credentials by authenticating with a PIN constant held in the class.
 */
using System;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Plugin;
using Resto.Front.Api.CalviTec.Logger;
using Resto.Front.Api.UI;


namespace Resto.Front.Api.CalviTec.Helpers
{
    public static class CredentialsHelper
    {
        private const string Pin = "<PIN_PLACEHOLDER>";
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CredentialsHelper));

        public static ICredentials GetCredentials()
        {
            try
            {
                return PluginContext.Operations.AuthenticateByPin(Pin);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to authenticate by pin", ex);
                // The failure is logged with the [CredentialsHelper:GetCredentials] prefix and
                // rethrown with a bare throw, so the caller still gets the original exception and
                // stack trace.
                throw;
            }
        }
    }
}
