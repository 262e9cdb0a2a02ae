/*
 * Wraps Xamarin.Essentials SecureStorage for credentials and the selected environment. The
 * environment is kept under one fixed key. User id and password keys get the current environment's
 * name appended, so each environment has its own separate pair. Every credential get, set or
 * remove reads the environment first, so switching environments changes which pair is seen,
 * without touching the other pairs.
 */
using DalsaLia.Bo;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace DalsaLia.Business
{
    public class SecureStoreManager
    {
        #region Constant(s)

        private const string UserIdKey = "UserIdKey";
        private const string PasswordKey = "PasswordKey";
        private const string EnvironmentKey = "EnvironmentKey";

        #endregion

        #region Internal method(s)

        internal async Task<string> GetUserId() => await GetByEnvironment(UserIdKey);

        internal async Task SetUserId(string userId) => await SetByEnvironment(UserIdKey, userId);

        internal async Task RemoveUserId() => await RemoveByEnvironment(UserIdKey);

        internal async Task<string> GetPassword() => await GetByEnvironment(PasswordKey);

        internal async Task SetPassword(string password) => await SetByEnvironment(PasswordKey, password);

        internal async Task RemovePassword() => await RemoveByEnvironment(PasswordKey);

        internal async Task<EnvironmentEnum> GetEnvironment()
        {
            string environment = await SecureStorage.GetAsync(EnvironmentKey);

            // No stored value means nothing was ever chosen, so Production is the default.
            if (environment == null)
            {
                return EnvironmentEnum.Production;
            }

            // A stored value that does not parse as an EnvironmentEnum name also falls back to
            // Production.
            if (Enum.TryParse(environment, out EnvironmentEnum result))
            {
                return result;
            }

            return EnvironmentEnum.Production;
        }

        internal async Task SetEnvironment(EnvironmentEnum environnement)
        {
            await SecureStorage.SetAsync(EnvironmentKey, environnement.ToString());
        }

        internal void RemoveEnvironment()
        {
            SecureStorage.Remove(EnvironmentKey);
        }
        #endregion

        #region Private method(s)
        private async Task<string> GetByEnvironment(string key)
        {
            var environment = await GetEnvironment();

            // The key is the base key plus the environment name. For example, UserIdKey in Test
            // becomes "UserIdKeyTest".
            return await SecureStorage.GetAsync(key + environment.ToString());
        }

        private async Task SetByEnvironment(string key, string value)
        {
            var environment = await GetEnvironment();

            await SecureStorage.SetAsync(key + environment.ToString(), value);
        }

        private async Task RemoveByEnvironment(string key)
        {
            var environment = await GetEnvironment();

            SecureStorage.Remove(key + environment.ToString());
        }
        #endregion
    }
}
