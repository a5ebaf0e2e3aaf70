using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SelvoTro.Services.REST;
using SelvoTro.Services.Rpc;

namespace SelvoTro.Services
{
    public class AuthTokenService
    {
        private static readonly object _instanceLock = new object();
        private static AuthTokenService? _instance;

        private readonly AuthApiClient _authApiClient;
        private readonly object _refreshGate = new object();

        // "at most one refresh in flight": concurrent API calls that all hit 401
        // share one refresh instead of each consuming the single-use refresh token.
        private Task<bool>? _refreshInFlight;

        // Written under _refreshGate — several threads can hit 401 at once and each
        // triggers a refresh, so the tokens are rotated under the lock.
        private string? _accessToken;
        private string? _refreshToken;
        private string? _email;

        public event EventHandler? SessionExpired;

        public static AuthTokenService Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Double-checked so that only one instance is ever built, and the lock is
                    // skipped once it exists.
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                            _instance = new AuthTokenService(ServerSettings.Instance);
                    }
                }
                return _instance;
            }
        }

        private AuthTokenService(ServerSettings settings)
        {
            _authApiClient = new AuthApiClient(settings);
            // Tokens persisted earlier are restored, so IsLoggedIn can be true straight after
            // startup.
            LoadTokensFromStorage();
        }

        public string? AccessToken => _accessToken;
        public string? RefreshToken => _refreshToken;
        public string? Email => _email;

        /// <summary>
        /// Both tokens are needed; an access token alone could not be renewed after a 401.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrEmpty(_accessToken) && !string.IsNullOrEmpty(_refreshToken);

        public void SetTokens(string accessToken, string refreshToken, string email)
        {
            lock (_refreshGate)
            {
                _accessToken = accessToken;
                _refreshToken = refreshToken;
                _email = email;
            }
            // Saved outside the lock so storage I/O does not block threads waiting on a refresh.
            TokenStorageService.SaveTokens(accessToken, refreshToken, email);
        }

        public void ClearTokens()
        {
            lock (_refreshGate)
            {
                _accessToken = null;
                _refreshToken = null;
                _email = null;
            }
            TokenStorageService.ClearTokens();
        }

        private void LoadTokensFromStorage()
        {
            var (accessToken, refreshToken, email) = TokenStorageService.LoadTokens();
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _email = email;
        }

        /// <summary>
        /// Refreshes the access token, single-flight. <paramref name="failedAccessToken"/>
        /// is the token the caller just got a 401 with: if the token has already been
        /// replaced by the time we look, we return immediately and let the caller retry
        /// with the new one (no refresh-token rotation at all).
        /// </summary>
        public Task<bool> RefreshAccessTokenAsync(string? failedAccessToken = null)
        {
            lock (_refreshGate)
            {
                // Another caller already replaced the token, so this caller just retries with the
                // new one.
                if (failedAccessToken != null
                    && _accessToken != null
                    && !string.Equals(_accessToken, failedAccessToken, StringComparison.Ordinal))
                    return Task.FromResult(true);

                // Joins the running refresh instead of starting a second one with the same
                // single-use token.
                if (_refreshInFlight != null && !_refreshInFlight.IsCompleted)
                    return _refreshInFlight;

                if (string.IsNullOrEmpty(_refreshToken))
                    return Task.FromResult(false);

                // Captured under the lock so the refresh uses the token current at that moment.
                _refreshInFlight = RefreshCoreAsync(_refreshToken!);
                return _refreshInFlight;
            }
        }

        private async Task<bool> RefreshCoreAsync(string refreshToken)
        {
            PluginLog.Debug("auth: refreshing access token…");
            try
            {
                var tokens = await _authApiClient.RefreshTokenAsync(refreshToken);
                lock (_refreshGate)
                {
                    _accessToken = tokens.AccessToken;
                    _refreshToken = tokens.RefreshToken;
                }
                // Persisted only when an email is known, because storage saves the email alongside
                // the tokens.
                if (!string.IsNullOrEmpty(_email))
                    TokenStorageService.SaveTokens(tokens.AccessToken, tokens.RefreshToken, _email!);
                PluginLog.Debug("auth: access token refreshed");
                return true;
            }
            catch (ApiException ex) when (ex.Status == 400 || ex.Status == 401 || ex.Status == 403)
            {
                // rejected refresh token — unrecoverable session
                PluginLog.Info($"auth: session ended (refresh rejected: {ex.DisplayMessage})");
                return false;
            }
            // other failures propagate to the caller
        }

        public async Task<T> ExecuteWithTokenRefreshAsync<T>(Func<string, Task<T>> apiCall)
        {
            // The token is captured once, so a refresh can compare it against the current one.
            var token = _accessToken;
            if (string.IsNullOrEmpty(token))
                throw new UnauthorizedAccessException("Not logged in.");

            try
            {
                return await apiCall(token);
            }
            catch (HttpRequestException ex) when (IsUnauthorized(ex))
            {
                // pass the token we failed with so concurrent callers that all 401
                // collapse to ONE refresh, and the rest just retry with the result
                if (await RefreshAccessTokenAsync(token))
                    return await apiCall(_accessToken!);

                // Clears the tokens and notifies both .NET listeners and the page.
                OnSessionExpired();
                throw new UnauthorizedAccessException("Session expired.", ex);
            }
        }

        public async Task ExecuteWithTokenRefreshAsync(Func<string, Task> apiCall)
        {
            // The void overload wraps the call to return null, so it shares the same retry path.
            await ExecuteWithTokenRefreshAsync(async token => { await apiCall(token); return (object?)null; });
        }

        private void OnSessionExpired()
        {
            ClearTokens();
            SessionExpired?.Invoke(this, EventArgs.Empty);
            HostEvents.Emit(HostEvents.AuthSessionExpired, new { reason = "refresh_failed" });
        }

        private static bool IsUnauthorized(HttpRequestException ex) =>
            ex.StatusCode == HttpStatusCode.Unauthorized;
    }
}
