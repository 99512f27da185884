/*
 * Keeps the user's sign-in session in one subkey of the current user's registry: the email
 * passcode flow, the tokens, and a profile saved as UserInfo JSON. The constructor reloads the
 * saved tokens, profile and registration id, so a session survives restarts. SendPasscodeAsync
 * stores the registration id that the server returns. VerifyPasscodeAsync must come next: it sends
 * that id with the passcode and, on success, saves the tokens and the profile.
 * GetValidAccessTokenAsync refreshes a token that is near expiry, and a refresh the server rejects
 * wipes the key just as Logout does.
 */
using System;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PQCvpn
{
    /// <summary>
    /// User info model
    /// </summary>
    public class UserInfo
    {
        public string Id { get; set; }
        /// <summary>
        /// VerifyPasscodeAsync builds the user with this set to null, and Id set to the
        /// registration id.
        /// </summary>
        public string? CustomerId { get; set; }
        public string Email { get; set; } = string.Empty;
        public string Name { get; set; }
        public string Provider { get; set; }
        /// <summary>
        /// CreatedAt and LastLoginAt hold round-trip ("o") UTC timestamps as strings, and both are
        /// stamped at verification time.
        /// </summary>
        public string CreatedAt { get; set; }
        public string LastLoginAt { get; set; }
    }

    /// <summary>
    /// Authentication Manager for PQCvpn
    /// </summary>
    public class AuthManager
    {
        /// <summary>
        /// Every value below is a named value under this one HKEY_CURRENT_USER subkey, and
        /// ClearAuth deletes the subkey as a whole.
        /// </summary>
        private const string RegistryKeyPath = @"SOFTWARE\PQCvpn";
        private const string AccessTokenKey = "AccessToken";
        private const string RefreshTokenKey = "RefreshToken";
        private const string TokenExpiresAtKey = "TokenExpiresAt";
        private const string UserInfoKey = "UserInfo";
        private const string RegistrationIdKey = "RegistrationId";
        private const string RegisteredEmailKey = "RegisteredEmail";
        private const string FullNameKey = "FullName";

        // Properties
        public bool IsLoggedIn { get; private set; }
        /// <summary>
        /// Loaded from the stored JSON or set by SaveUser; Logout and HandleTokenExpired clear it,
        /// but ClearAuth does not.
        /// </summary>
        public UserInfo? CurrentUser { get; private set; }
        /// <summary>
        /// Set to true before a server request and back to false once the request returns or
        /// throws.
        /// </summary>
        public bool IsLoading { get; private set; }
        /// <summary>
        /// Register and verify reset this to null when they start; refresh writes it only when it
        /// drops the session.
        /// </summary>
        public string? ErrorMessage { get; private set; }
        
        // Token storage
        private string? _accessToken;
        private string? _refreshToken;
        /// <summary>
        /// Holds a UTC time. Null means no known expiry, and IsTokenValid treats that as an invalid
        /// token.
        /// </summary>
        private DateTime? _tokenExpiresAt;

        // Registration storage
        public string? RegistrationId { get; private set; }
        /// <summary>
        /// The id and email that the register call returned. VerifyPasscodeAsync refuses to run
        /// without RegistrationId.
        /// </summary>
        public string? RegisteredEmail { get; private set; }

        // API Client
        private readonly PQCAPIClient _apiClient = new PQCAPIClient();

        // Events
        public event EventHandler<bool>? LoginStateChanged;
        /// <summary>
        /// Raised on whatever thread the method is running on, including continuations after an
        /// await; nothing marshals it to the UI.
        /// </summary>
        public event EventHandler<string>? LogAdded;

        /// <summary>
        /// Both loaders open the same key and swallow errors, so a missing key leaves every field
        /// null and the user logged out.
        /// </summary>
        public AuthManager()
        {
            LoadStoredAuth();
            LoadRegistrationInfo();
        }

        private void AddLog(string message)
        {
            LogAdded?.Invoke(this, message);
        }

        /// <summary>
        /// Treats the token as expired five minutes early, so it is never handed out just before it
        /// lapses. Example: an expiry of 12:00 UTC gives true until 11:55, and false from 11:55:00
        /// on, because the comparison is strict.
        /// </summary>
        public bool IsTokenValid
        {
            get
            {
                if (string.IsNullOrEmpty(_accessToken) || _tokenExpiresAt == null)
                    return false;
                return DateTime.UtcNow < _tokenExpiresAt.Value.AddMinutes(-5);
            }
        }

        /// <summary>
        /// Returns the cached token while it is valid; otherwise it refreshes and returns the new
        /// token, or null. If the server rejects the refresh, the user is also logged out; if the
        /// refresh throws, the stored tokens stay in place.
        /// </summary>
        public async Task<string?> GetValidAccessTokenAsync()
        {
            if (IsTokenValid)
                return _accessToken;

            var success = await RefreshAccessTokenAsync();
            return success ? _accessToken : null;
        }

        #region Credential Storage

        /// <summary>
        /// Marks the user logged in when both a profile and an access token are stored, without
        /// checking expiry; GetValidAccessTokenAsync refreshes an expired token later. Any read or
        /// JSON error is swallowed and keeps whatever values were already set.
        /// </summary>
        private void LoadStoredAuth()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                if (key == null) return;

                _accessToken = key.GetValue(AccessTokenKey) as string;
                _refreshToken = key.GetValue(RefreshTokenKey) as string;

                var expiresAtValue = key.GetValue(TokenExpiresAtKey);
                // Accepts only a QWord, which reads back as a long and matches what SaveTokens
                // writes; any other kind leaves the expiry null, so the token counts as invalid.
                if (expiresAtValue is long ticks)
                {
                    // The ticks came from a UTC DateTime, so they are restored with Utc kind to
                    // compare correctly against DateTime.UtcNow.
                    _tokenExpiresAt = new DateTime(ticks, DateTimeKind.Utc);
                }

                var userInfoJson = key.GetValue(UserInfoKey) as string;
                if (!string.IsNullOrEmpty(userInfoJson))
                {
                    CurrentUser = JsonSerializer.Deserialize<UserInfo>(userInfoJson);
                    if (CurrentUser != null && !string.IsNullOrEmpty(_accessToken))
                    {
                        IsLoggedIn = true;
                    }
                }
            }
            catch { }
        }

        private void LoadRegistrationInfo()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                if (key == null) return;
                RegistrationId = key.GetValue(RegistrationIdKey) as string;
                RegisteredEmail = key.GetValue(RegisteredEmailKey) as string;
            }
            catch { }
        }

        /// <summary>
        /// The properties are assigned after the registry writes, so an exception during the write
        /// leaves them at their old values.
        /// </summary>
        private void SaveRegistrationInfo(string id, string email)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                key?.SetValue(RegistrationIdKey, id);
                key?.SetValue(RegisteredEmailKey, email);
                RegistrationId = id;
                RegisteredEmail = email;
            }
            catch { }
        }

        /// <summary>
        /// Updates memory before the registry, so a failed write still leaves this process with a
        /// working session. Example: expiresIn 3600 at 10:00 UTC stores 11:00 UTC as ticks, and
        /// IsTokenValid turns false at 10:55.
        /// </summary>
        private void SaveTokens(string accessToken, string refreshToken, int expiresIn)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            var expiresAt = DateTime.UtcNow.AddSeconds(expiresIn);
            _tokenExpiresAt = expiresAt;

            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                key?.SetValue(AccessTokenKey, accessToken);
                key?.SetValue(RefreshTokenKey, refreshToken);
                key?.SetValue(TokenExpiresAtKey, expiresAt.Ticks, RegistryValueKind.QWord);
                AddLog($"Tokens saved. Expires at: {expiresAt:o}");
            }
            catch { }
        }

        /// <summary>
        /// CurrentUser is assigned only if both the serialization and the registry write succeed.
        /// </summary>
        private void SaveUser(UserInfo user)
        {
            try
            {
                var json = JsonSerializer.Serialize(user);
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                key?.SetValue(UserInfoKey, json);
                CurrentUser = user;
            }
            catch { }
        }

        /// <summary>
        /// Stored apart from UserInfo so that the name typed when requesting a passcode can be read
        /// back at verification.
        /// </summary>
        private void SaveFullName(string name)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                key?.SetValue(FullNameKey, name);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the key or the value is missing or the read fails, so the caller falls
        /// back to its own name.
        /// </summary>
        private string? GetSavedFullName()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                return key?.GetValue(FullNameKey) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Deleting the whole key removes the saved profile and full name too, and false stops an
        /// error when the key is already gone. CurrentUser and IsLoggedIn are left alone for the
        /// callers to reset.
        /// </summary>
        private void ClearAuth()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(RegistryKeyPath, false);
            }
            catch { }
            
            _accessToken = null;
            _refreshToken = null;
            _tokenExpiresAt = null;
            RegistrationId = null;
            RegisteredEmail = null;
        }

        #endregion

        #region Register API

        /// <summary>
        /// Succeeds only on a successful HTTP response whose JSON has status SUCCESS plus a
        /// non-empty id and email; those two are saved for VerifyPasscodeAsync.
        /// </summary>
        public async Task<bool> SendPasscodeAsync(string email, string name)
        {
            IsLoading = true;
            ErrorMessage = null;
            // Saved before the request, so the name stays stored even if the request fails.
            SaveFullName(name);

            var requestData = new
            {
                user_ip = DeviceInfo.LocalIPAddress,
                device_name = DeviceInfo.DeviceName,
                device_hardware_uuid = DeviceInfo.HardwareUUID,
                email = email,
                name = name,
                platform = DeviceInfo.Platform,
                timezone_iana = DeviceInfo.IanaTimezone,
                user_agent = DeviceInfo.UserAgent
            };

            AddLog($"Register API request: email={email}, device={DeviceInfo.DeviceName}");

            try
            {
                var response = await _apiClient.PostAsync("/v1/register", requestData);

                IsLoading = false;

                if (response.IsSuccess && response.Json != null)
                {
                    var json = response.Json;
                    // A SUCCESS status that lacks an id or an email falls through to the failure
                    // message below.
                    if (json.TryGetValue("status", out var status) && status?.ToString() == "SUCCESS")
                    {
                        var id = json.TryGetValue("id", out var idObj) ? idObj?.ToString() : null;
                        var regEmail = json.TryGetValue("email", out var emailObj) ? emailObj?.ToString() : null;
                        
                        if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(regEmail))
                        {
                            SaveRegistrationInfo(id, regEmail);
                            AddLog($"Registration successful: id={id}");
                            return true;
                        }
                    }
                    
                    // "Registration failed" is used only when there is no message key at all; a
                    // message key with a null value leaves ErrorMessage null.
                    var errorMessage = json.TryGetValue("message", out var message) ? message?.ToString() : "Registration failed";
                    ErrorMessage = errorMessage;
                    return false;
                }
                else
                {
                    // On an HTTP failure the error field is preferred, then message, and the
                    // status code is the last resort.
                    if (response.Json != null)
                    {
                        if (response.Json.TryGetValue("error", out var error) && error != null)
                        {
                            ErrorMessage = error.ToString();
                        }
                        else if (response.Json.TryGetValue("message", out var msg) && msg != null)
                        {
                            ErrorMessage = msg.ToString();
                        }
                        else
                        {
                            ErrorMessage = $"Server error: HTTP {response.StatusCode}";
                        }
                    }
                    else
                    {
                        ErrorMessage = $"Server error: HTTP {response.StatusCode}";
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                IsLoading = false;
                ErrorMessage = ex.Message;
                AddLog("Register API error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the async call on the thread pool and invokes the callback on that thread, so UI
        /// code must marshal back to the UI thread itself.
        /// </summary>
        public void SendPasscode(string email, string name, Action<bool> callback)
        {
            Task.Run(async () =>
            {
                var success = await SendPasscodeAsync(email, name);
                callback(success);
            });
        }

        /// <summary>
        /// Needs RegistrationId from an earlier SendPasscodeAsync call or from the stored value;
        /// the name argument is used only when no full name was saved.
        /// </summary>
        public async Task<bool> VerifyPasscodeAsync(string email, string passcode, string name)
        {
            IsLoading = true;
            ErrorMessage = null;

            if (string.IsNullOrEmpty(RegistrationId))
            {
                ErrorMessage = "Registration ID not found. Please request a new passcode.";
                IsLoading = false;
                return false;
            }

            var requestData = new
            {
                id = RegistrationId,
                device_hardware_uuid = DeviceInfo.HardwareUUID,
                passcode = passcode
            };

            AddLog($"Verify API request: id={RegistrationId}");

            try
            {
                var response = await _apiClient.PostAsync("/v1/verify-passcode", requestData);

                IsLoading = false;

                if (response.IsSuccess && response.Json != null)
                {
                    var json = response.Json;
                    if (json.TryGetValue("status", out var status) && status?.ToString() == "SUCCESS")
                    {
                        var accessToken = json.TryGetValue("access_token", out var at) ? at?.ToString() : null;
                        var refreshToken = json.TryGetValue("refresh_token", out var rt) ? rt?.ToString() : null;
                        
                        // Both tokens are required; if either is missing, nothing is saved and the
                        // login state stays unchanged.
                        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
                        {
                            ErrorMessage = "Invalid token response";
                            return false;
                        }
                        
                        // Defaults to 7,776,000 seconds (90 days) when expires_in is absent or is
                        // not a JsonElement. Example: 3600.9 fails TryGetInt32, passes
                        // TryGetDouble, and is truncated to 3600.
                        var expiresIn = 7776000;
                        if (json.TryGetValue("expires_in", out var expiresInObj) && expiresInObj is System.Text.Json.JsonElement expiresInElement)
                        {
                            if (expiresInElement.TryGetInt32(out var expiresInVal))
                                expiresIn = expiresInVal;
                            else if (expiresInElement.TryGetDouble(out var expiresInDouble))
                                expiresIn = (int)expiresInDouble;
                        }
                        
                        SaveTokens(accessToken, refreshToken, expiresIn);

                        // Prefers the name that SendPasscodeAsync saved over the one passed in
                        // here.
                        var fullName = GetSavedFullName() ?? name;
                        var user = new UserInfo
                        {
                            Id = RegistrationId,
                            CustomerId = null,
                            Email = email,
                            Name = fullName,
                            Provider = "email",
                            CreatedAt = DateTime.UtcNow.ToString("o"),
                            LastLoginAt = DateTime.UtcNow.ToString("o")
                        };
                        // The profile is saved after the tokens; IsLoggedIn is set below even if
                        // this write fails.
                        SaveUser(user);

                        IsLoggedIn = true;
                        // Raised only after all state is set, so handlers see IsLoggedIn true and
                        // CurrentUser filled in.
                        LoginStateChanged?.Invoke(this, true);

                        AddLog($"Login successful! Token expires in {expiresIn} seconds");
                        return true;
                    }
                    else
                    {
                        // A non-SUCCESS status prefers the error field, then message, then a fixed
                        // text.
                        if (json.TryGetValue("error", out var error) && error != null)
                        {
                            ErrorMessage = error.ToString();
                        }
                        else if (json.TryGetValue("message", out var message) && message != null)
                        {
                            ErrorMessage = message.ToString();
                        }
                        else
                        {
                            ErrorMessage = "Verification failed";
                        }
                        return false;
                    }
                }
                else
                {
                    AddLog($"[DEBUG] Verify failed - HTTP {response.StatusCode}");
                    AddLog($"[DEBUG] Response body: {response.Body}");
                    if (response.Json != null)
                    {
                        AddLog($"[DEBUG] JSON parsed, keys: {string.Join(", ", response.Json.Keys)}");
                        if (response.Json.TryGetValue("error", out var error) && error != null)
                        {
                            AddLog($"[DEBUG] Found error field: {error}");
                            ErrorMessage = error.ToString();
                        }
                        else if (response.Json.TryGetValue("message", out var message) && message != null)
                        {
                            AddLog($"[DEBUG] Found message field: {message}");
                            ErrorMessage = message.ToString();
                        }
                        else
                        {
                            AddLog($"[DEBUG] No error or message field found");
                            ErrorMessage = $"Verification failed: HTTP {response.StatusCode}";
                        }
                    }
                    else
                    {
                        AddLog($"[DEBUG] JSON parsing failed for body: {response.Body}");
                        ErrorMessage = $"Verification failed: HTTP {response.StatusCode}";
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                IsLoading = false;
                ErrorMessage = ex.Message;
                AddLog("Verify API error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The same thread-pool wrapper as SendPasscode, with the callback run off the UI thread.
        /// </summary>
        public void VerifyPasscode(string email, string passcode, string name, Action<bool> callback)
        {
            Task.Run(async () =>
            {
                var success = await VerifyPasscodeAsync(email, passcode, name);
                callback(success);
            });
        }

        #endregion

        #region Token Refresh

        /// <summary>
        /// Sends the stored refresh token and, on SUCCESS, replaces both tokens, because the server
        /// returns a new refresh token as well. A rejected status or an HTTP error ends the session
        /// through HandleTokenExpired; an exception is only logged and keeps the tokens for a later
        /// retry.
        /// </summary>
        public async Task<bool> RefreshAccessTokenAsync()
        {
            // Returns before IsLoading is touched, so no loading state is shown when there is no
            // token.
            if (string.IsNullOrEmpty(_refreshToken))
            {
                AddLog("No refresh token available");
                return false;
            }

            IsLoading = true;

            var requestData = new
            {
                refresh_token = _refreshToken
            };

            AddLog("Refreshing access token...");

            try
            {
                var response = await _apiClient.PostAsync("/v1/oauth/token", requestData);

                IsLoading = false;

                if (response.IsSuccess && response.Json != null)
                {
                    var json = response.Json;
                    if (json.TryGetValue("status", out var status) && status?.ToString() == "SUCCESS")
                    {
                        var accessToken = json.TryGetValue("access_token", out var at) ? at?.ToString() : null;
                        var refreshToken = json.TryGetValue("refresh_token", out var rt) ? rt?.ToString() : null;
                        
                        // Missing tokens return false without clearing the session, unlike a
                        // non-SUCCESS status.
                        if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(refreshToken))
                        {
                            AddLog("Invalid token refresh response");
                            return false;
                        }
                        
                        var expiresIn = 7776000;
                        if (json.TryGetValue("expires_in", out var expiresInObj) && expiresInObj is System.Text.Json.JsonElement expiresInElement)
                        {
                            // As in verification, a fractional expires_in is truncated.
                            if (expiresInElement.TryGetInt32(out var expiresInVal))
                                expiresIn = expiresInVal;
                            else if (expiresInElement.TryGetDouble(out var expiresInDouble))
                                expiresIn = (int)expiresInDouble;
                        }
                        SaveTokens(accessToken, refreshToken, expiresIn);

                        AddLog("Token refreshed successfully!");
                        return true;
                    }
                    else
                    {
                        var error = json.TryGetValue("message", out var message) ? message?.ToString() : "Unknown error";
                        AddLog("Token refresh failed: " + error);
                        HandleTokenExpired();
                        return false;
                    }
                }
                else
                {
                    AddLog($"Token refresh HTTP error: {response.StatusCode}");
                    HandleTokenExpired();
                    return false;
                }
            }
            catch (Exception ex)
            {
                IsLoading = false;
                AddLog("Token refresh error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Does the same reset as Logout and also sets a session-expired ErrorMessage for the UI.
        /// </summary>
        private void HandleTokenExpired()
        {
            ClearAuth();
            IsLoggedIn = false;
            CurrentUser = null;
            ErrorMessage = "Session expired. Please login again.";
            LoginStateChanged?.Invoke(this, false);
        }

        #endregion

        /// <summary>
        /// ClearAuth also drops the stored registration id, so a new passcode has to be requested
        /// before the next verify.
        /// </summary>
        public void Logout()
        {
            ClearAuth();
            IsLoggedIn = false;
            CurrentUser = null;
            LoginStateChanged?.Invoke(this, false);
        }
    }
}
