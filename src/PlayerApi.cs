/*
 * Sends account requests (guest sessions, registration, email-code login, logout, account
 * deletion) as JSON POSTs to fixed endpoints under one base URL. Each public method builds a
 * request object and returns the generic Post coroutine, which serializes it with JsonUtility,
 * awaits the response and reports the outcome once through a callback as success flag, error text
 * and parsed response. Failures prefer the server's own error message and fall back to a generic
 * connection or server text. The classes after PlayerApi are the request and response shapes that
 * JsonUtility maps field by field to JSON keys.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

public sealed class PlayerApi : MonoBehaviour
{
    /// <summary>
    /// Endpoint names passed to Post are appended directly, so this must keep its trailing slash.
    /// </summary>
    private const string BaseUrl = "https://www.fennerel.example/api/auth/";
    /// <summary>
    /// Applied to every request; passed to UnityWebRequest.timeout, which is in seconds.
    /// </summary>
    private const int RequestTimeoutSeconds = 20;
    /// <summary>
    /// Set in Awake to whichever PlayerApi woke last, and never cleared.
    /// </summary>
    public static PlayerApi Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public IEnumerator Register(
        string email,
        string displayName,
        string upgradePlayerId,
        string upgradeSessionToken,
        Action<bool, string, RegistrationResponse> callback)
    {
        // The request object, including the device fields, is built when Register is called, but
        // nothing is sent until the returned coroutine is started, for example with
        // StartCoroutine.
        return Post<AccountRegisterRequest, RegistrationResponse>("register", new AccountRegisterRequest
        {
            email = email,
            displayName = displayName,
            upgradePlayerId = IsTestEmail(email) ? null : upgradePlayerId,
            upgradeSessionToken = IsTestEmail(email) ? null : upgradeSessionToken,
            deviceId = SystemInfo.deviceUniqueIdentifier,
            deviceName = SystemInfo.deviceModel
        }, callback);
    }

    private static bool IsTestEmail(string email)
    {
        return Regex.IsMatch((email ?? string.Empty).Trim(), @"^test[1-9]@test\.com$", RegexOptions.IgnoreCase);
    }

    public IEnumerator CreateGuestSession(Action<bool, string, PlayerAuthResponse> callback)
    {
        return Post<GuestSessionRequest, PlayerAuthResponse>("guest", new GuestSessionRequest
        {
            guestId = PlayerPrefs.GetString("GuestInstallId", string.Empty),
            deviceId = SystemInfo.deviceUniqueIdentifier,
            deviceName = SystemInfo.deviceModel
        }, callback);
    }

    public IEnumerator VerifyRegistration(string email, string code, Action<bool, string, PlayerAuthResponse> callback)
    {
        return Post<VerifyEmailRequest, PlayerAuthResponse>("verify-registration", new VerifyEmailRequest
        {
            email = email,
            code = code,
            deviceId = SystemInfo.deviceUniqueIdentifier,
            deviceName = SystemInfo.deviceModel
        }, callback);
    }

    public IEnumerator RequestLoginCode(string email, Action<bool, string, PendingVerificationResponse> callback)
    {
        return Post<AccountEmailRequest, PendingVerificationResponse>("request-login-code", new AccountEmailRequest
        {
            email = email
        }, callback);
    }

    public IEnumerator VerifyLogin(string email, string code, Action<bool, string, PlayerAuthResponse> callback)
    {
        return Post<VerifyEmailRequest, PlayerAuthResponse>("verify-login", new VerifyEmailRequest
        {
            email = email,
            code = code,
            deviceId = SystemInfo.deviceUniqueIdentifier,
            deviceName = SystemInfo.deviceModel
        }, callback);
    }

    public IEnumerator ResendRegistrationCode(string email, Action<bool, string, AccountMessageResponse> callback)
    {
        return Post<AccountEmailRequest, AccountMessageResponse>("resend-registration-code", new AccountEmailRequest
        {
            email = email
        }, callback);
    }

    public IEnumerator RequestAccountDeletion(string playerId, string sessionToken, Action<bool, string, PendingVerificationResponse> callback)
    {
        return Post<AccountActionRequest, PendingVerificationResponse>("request-account-deletion", new AccountActionRequest
        {
            playerId = playerId,
            sessionToken = sessionToken
        }, callback);
    }

    public IEnumerator Logout(string playerId, string sessionToken, Action<bool, string, AccountMessageResponse> callback)
    {
        return Post<AccountActionRequest, AccountMessageResponse>("logout", new AccountActionRequest
        {
            playerId = playerId,
            sessionToken = sessionToken
        }, callback);
    }

    public IEnumerator ConfirmAccountDeletion(string playerId, string sessionToken, string code, Action<bool, string, AccountMessageResponse> callback)
    {
        return Post<ConfirmAccountDeletionRequest, AccountMessageResponse>("confirm-account-deletion", new ConfirmAccountDeletionRequest
        {
            playerId = playerId,
            sessionToken = sessionToken,
            code = code
        }, callback);
    }

    /// <summary>
    /// Shared by every endpoint. The callback runs at most once per run: on a transport or HTTP
    /// failure, on an unreadable or null body, or with (true, empty string, response) on success.
    /// The class constraint allows passing null as the response on failure.
    /// </summary>
    private IEnumerator Post<TRequest, TResponse>(string endpoint, TRequest payload, Action<bool, string, TResponse> callback)
        where TResponse : class
    {
        string bodyJson = JsonUtility.ToJson(payload);

        // The using block disposes the request once the coroutine finishes, including on each
        // yield break.
        using (UnityWebRequest request = new UnityWebRequest(BaseUrl + endpoint, UnityWebRequest.kHttpVerbPOST))
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyJson));
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = RequestTimeoutSeconds;
            request.SetRequestHeader("Content-Type", "application/json");

            // Suspends the coroutine until the request completes, fails or exceeds the timeout.
            yield return request.SendWebRequest();

            // Read before the result check, because error responses may still carry a JSON body
            // holding the server's message.
            string responseBody = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;

            if (request.result != UnityWebRequest.Result.Success)
            {
                // A server message wins; the generic text from GetConnectionError is used only
                // when the body holds no readable non-blank message.
                string errorMessage = ReadServerError(responseBody);
                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = GetConnectionError(request);

                Debug.LogWarning($"Hesap isteği başarısız ({endpoint}). HTTP {request.responseCode}: {errorMessage}");
                callback?.Invoke(false, errorMessage, null);
                yield break;
            }

            TResponse response;
            // JsonUtility throws on malformed JSON; that case is reported as an invalid response
            // rather than escaping the coroutine.
            try
            {
                response = JsonUtility.FromJson<TResponse>(responseBody);
            }
            catch (Exception exception)
            {
                Debug.LogError("Hesap yanıtı okunamadı: " + exception.Message);
                callback?.Invoke(false, "Sunucudan geçersiz hesap yanıtı alındı.", null);
                yield break;
            }

            // Checked separately so a null result gets its own "empty response" message.
            if (response == null)
            {
                callback?.Invoke(false, "Sunucudan boş hesap yanıtı alındı.", null);
                yield break;
            }

            callback?.Invoke(true, string.Empty, response);
        }
    }

    /// <summary>
    /// Expects a body such as {"message":"..."}; a blank body, unparsable JSON or a missing field
    /// yields an empty or null string, which the caller treats as no message.
    /// </summary>
    private static string ReadServerError(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return string.Empty;

        try
        {
            AccountErrorResponse errorResponse = JsonUtility.FromJson<AccountErrorResponse>(responseBody);
            return errorResponse != null ? errorResponse.message : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A connection error takes priority; otherwise a status of 500 or more gets the "temporary
    /// server error" text, and anything else, such as a 404, gets the general failure text.
    /// </summary>
    private static string GetConnectionError(UnityWebRequest request)
    {
        if (request.result == UnityWebRequest.Result.ConnectionError)
            return "Sunucuya bağlanılamadı. İnternet bağlantınızı kontrol edin.";

        if (request.responseCode >= 500)
            return "Sunucuda geçici bir hata oluştu. Lütfen tekrar deneyin.";

        return "Hesap işlemi tamamlanamadı.";
    }
}

/// <summary>
/// [Serializable] and public fields are what JsonUtility reads and writes; renaming a field changes
/// the JSON key sent to the server.
/// </summary>
[Serializable]
public sealed class AccountRegisterRequest
{
    public string email;
    public string displayName;
    public string upgradePlayerId;
    public string upgradeSessionToken;
    public string deviceId;
    public string deviceName;
}

[Serializable]
public sealed class GuestSessionRequest
{
    public string guestId;
    public string deviceId;
    public string deviceName;
}

[Serializable]
public sealed class VerifyEmailRequest
{
    public string email;
    public string code;
    public string deviceId;
    public string deviceName;
}

[Serializable]
public sealed class AccountEmailRequest
{
    public string email;
}

[Serializable]
public sealed class AccountActionRequest
{
    public string playerId;
    public string sessionToken;
}

[Serializable]
public sealed class ConfirmAccountDeletionRequest
{
    public string playerId;
    public string sessionToken;
    public string code;
}

[Serializable]
public sealed class PendingVerificationResponse
{
    public string email;
    public string message;
}

[Serializable]
public sealed class RegistrationResponse
{
    public string playerId;
    public string email;
    public string displayName;
    public string sessionToken;
    public string sessionExpiresAt;

    /// <summary>
    /// True only when both playerId and sessionToken are non-blank; the other fields are not
    /// checked.
    /// </summary>
    public bool HasSession { get { return !string.IsNullOrWhiteSpace(playerId) && !string.IsNullOrWhiteSpace(sessionToken); } }
    /// <summary>
    /// Copies the five shared fields into a new PlayerAuthResponse so a registration result can be
    /// handled the same way as a login or guest result.
    /// </summary>
    public PlayerAuthResponse ToAuthResponse()
    {
        return new PlayerAuthResponse
        {
            playerId = playerId,
            email = email,
            displayName = displayName,
            sessionToken = sessionToken,
            sessionExpiresAt = sessionExpiresAt
        };
    }
}

[Serializable]
public sealed class AccountMessageResponse
{
    public string message;
}

[Serializable]
public sealed class AccountErrorResponse
{
    public string message;
}

[Serializable]
public sealed class PlayerAuthResponse
{
    public string playerId;
    public string email;
    public string displayName;
    public string sessionToken;
    public string sessionExpiresAt;
}
