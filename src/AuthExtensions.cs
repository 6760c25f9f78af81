/*
 * Returns platform credentials for the user saved with the current shift. A client GUID is
 * generated and saved to user settings the first time it is empty. The stored user id must then be
 * set and known to the platform; otherwise an exception asking to reopen the shift is thrown.
 */
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.CalviTec.Logger;
using Resto.Front.Api.Plugin;
using System;

namespace Resto.Front.Api.CalviTec
{
    public static class AuthExtensions
    {
        public static ICredentials AuthenticateByUser(this IOperationService operationService)
        {
            if (Properties.Settings.Default.client_guid == Guid.Empty)
            {
                Properties.Settings.Default.client_guid = Guid.NewGuid();
                Properties.Settings.Default.Save();
            }
            if (Properties.Settings.Default.user_id == Guid.Empty)
                throw new Exception("Пользователь не задан. Переоткройте смену");
            IUser user = operationService.TryGetUserById(Properties.Settings.Default.user_id);
            if (user == null)
                throw new Exception("Пользователь не найден. Переоткройте смену");
            return operationService.AuthenticateByUser(user, Properties.Settings.Default.client_guid);
        }
    }
}
