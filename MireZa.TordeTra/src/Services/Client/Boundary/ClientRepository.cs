/*
 * Exposes the client's stored identity and session values: client ID, team and user names, app
 * version, device UUID, user SID and a SID-problem flag. Each get and set passes straight to the
 * injected IClientStorage, with no caching, checks or changes of its own.
 */
using MireZa.TordeTra.Services.Client.Domain;

namespace MireZa.TordeTra.Services.Client.Boundary
{
    public class ClientRepository
    {
        /// <summary>
        /// All state lives in this storage and the repository keeps no copy, so every getter
        /// returns whatever the storage holds at the moment of the call.
        /// </summary>
        private readonly IClientStorage _storage;

        public ClientRepository(IClientStorage storage)
        {
            _storage = storage;
        }

        public string GetClientID() 
        {
            return _storage.GetClientID();
        }

        public string GetTeamName() 
        {
            return _storage.GetTeamName();
        }

        public void SetTeamName(string teamName)
        {
            _storage.SetTeamName(teamName);
        }

        public string GetUserName() 
        {
            return _storage.GetUserName();
        }

        public void SetUserName(string userName) 
        {
            _storage.SetUserName(userName);
        }

        public string GetAppVersion() 
        {
            return _storage.GetAppVersion();
        }

        public void SetAppVersion(string appVersion)
        {
            _storage.SetAppVersion(appVersion);
        }

        public string GetDeviceUUID() 
        {
            return _storage.GetDeviceUUID();
        }


        public void SetDeviceUUID(string deviceUUID) 
        {
            _storage.SetDeviceUUID(deviceUUID);
        }

        public string GetUserSid() 
        {
            return _storage.GetUserSid();
        }


        /// <summary>
        /// The client ID and user SID have no separate setters here, so this is the only way to
        /// write them, and both are handed to storage in one call.
        /// </summary>
        public void SetAuthorizationDetails(string clientID, string userSid)
        {
            _storage.SetAuthorizationDetails(clientID, userSid);
        }

        public bool GetSIDProblem() 
        {
            return _storage.GetSIDProblem();
        }

        public void SetSIDProblem(bool value) 
        {
            _storage.SetSIDProblem(value);
        }

    }

}
