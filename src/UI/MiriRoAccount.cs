using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using MiroRo.Core;
using MiroRo.UI.Quiz;

namespace MiroRo.UI
{
    /// <summary>
    /// The editor's MiriRo account, in one button: pressing it asks for the code the MiriRo
    /// website shows after signing in there, and trades that code for a session on this machine.
    ///
    /// An editor code becomes a Firebase refresh token kept in PlayerPrefs; id tokens are traded
    /// from it as needed and sent to the account functions, which verify them on every call.
    /// </summary>
    public static class MiriRoAccount
    {
        const string LinkEndpoint    = "https://functions.example/editor-link";
        const string AccountEndpoint = "https://functions.example/account";
        // Public identifier of the web app (not a credential).
        const string ApiKey = "YOUR_FIREBASE_API_KEY";
        // Shown beneath the code box, so the address can be typed in by hand.
        const string LinkPage = "reader-site.example/link-editor";

        const string RefreshTokenKey = "pt_account_refresh_token";
        const string EmailKey        = "pt_account_email";
        const string UidKey          = "pt_account_uid";

        const string SignOutOption = "Sign out";
        const string NeverMind     = "Never mind";

        static Action _onSignedIn;
        static string _cachedIdToken;
        static DateTime _cachedUntil = DateTime.MinValue;

        /// <summary>
        /// Signed in means only that a refresh token is stored; it may already be revoked, which
        /// shows up on the next refresh.
        /// </summary>
        public static bool IsSignedIn => !string.IsNullOrEmpty(PlayerPrefs.GetString(RefreshTokenKey, ""));
        public static string Email    => PlayerPrefs.GetString(EmailKey, "");
        public static string Uid      => PlayerPrefs.GetString(UidKey, "");

        /// <summary>Pressing the account button: through the quiz to sign in, or — once signed in —
        /// showing who's behind it, with a way to sign out.</summary>
        public static void Open()
        {
            // Without a quiz runner there is nothing to show, so pressing the button does nothing.
            if (QuizRunner.Instance == null) return;
            if (IsSignedIn) { OpenManage(); return; }
            ShowSignInQuiz();
        }

        /// <summary>Sign in first if this machine isn't yet — then carry on with what required it.
        /// Already signed in, the continuation runs straight away.</summary>
        public static void EnsureSignedIn(Action onSignedIn)
        {
            if (IsSignedIn) { onSignedIn?.Invoke(); return; }
            // Without a quiz runner the continuation is neither run nor kept, so the action that
            // needed a sign-in just doesn't happen.
            if (QuizRunner.Instance == null) return;   // without a UI there's nothing to show
            // Only one continuation is held; a second call before sign-in finishes replaces the
            // first.
            _onSignedIn = onSignedIn;

            ShowSignInQuiz();
        }

        // ── account manage ─────────────────────────────────────────────────────────

        static void OpenManage()
        {
            var quiz = new QuizDefinition
            {
                Title       = "Your account",
                AccentColor = Palette.Turn.Standard,
                FillColor   = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id            = "action",
                        Prompt        = string.IsNullOrEmpty(Email)
                            ? "This editor is signed in to your MiriRo account."
                            : $"Signed in as {Email}.",
                        InputType     = QuizInputType.Options,
                        DisplayMode   = QuizDisplayMode.Accordion,
                        Options       = new[] { SignOutOption, NeverMind },
                    },
                },
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: answers =>
                {
                    answers.TryGetValue("action", out var action);
                    // Anything other than the sign-out option, including a missing answer, leaves
                    // the session untouched.
                    if (action != SignOutOption) return;   // "Never mind"

                    ForgetSession();
                    ZipShareToast.ShowSuccess("Signed out. Publishing needs a sign-in again.");
                },
                onCancel: () => { },
                kind: QuizKind.Publish,
                elementId: "account");
        }

        // ── sign in ────────────────────────────────────────────────────────────────

        static void ShowSignInQuiz()
        {
            var quiz = new QuizDefinition
            {
                Title       = "Sign in",
                AccentColor = Palette.Turn.Standard,
                FillColor   = Palette.OffWhite,
                Steps = new List<QuizStep>
                {
                    new QuizStep
                    {
                        Id           = "code",
                        Prompt       = "Sign in on the MiriRo site — it shows a code. Paste it here:",
                        InputType    = QuizInputType.Text,
                        DisplayMode  = QuizDisplayMode.Accordion,
                        // This field wants a short code — not the quiz's usual full-width box.
                        CompactInput = true,
                        Placeholder  = "XXXX-XXXX",
                        LinkLabel   = LinkPage,
                        LinkUrl     = "https://reader-site.example/link-editor",
                        Validate    = (v, _) => string.IsNullOrWhiteSpace(v) ? "Paste the code from the website." : null,
                    },
                },
            };

            QuizRunner.Instance.Run(quiz,
                onConfirm: answers =>
                {
                    answers.TryGetValue("code", out var raw);
                    // Codes are trimmed and upper-cased, so a pasted code with stray spaces or in
                    // lowercase is sent in one form.
                    var code = (raw ?? "").Trim().ToUpperInvariant();
                    // A blank answer ends the flow without a request, and any waiting continuation
                    // stays set.
                    if (code.Length == 0) return;
                    Redeem(code);
                },
                // Cancelled mid-flow — clear any deferred continuation so whatever was waiting on it
                // doesn't run later, on an unrelated sign-in (Open() never sets one).
                onCancel: () => _onSignedIn = null,
                kind: QuizKind.Publish,
                elementId: "account");
        }

        static void Redeem(string code)
        {
            var body = Encoding.UTF8.GetBytes(JsonUtility.ToJson(new RedeemRequest { code = code }));
            var req  = new UnityWebRequest(LinkEndpoint + "?action=redeem", "POST")
            {
                uploadHandler   = new UploadHandlerRaw(body),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout         = 30,
            };
            req.SetRequestHeader("Content-Type", "application/json");

            req.SendWebRequest().completed += _ =>
            {
                try
                {
                    var reply = Parse<RedeemReply>(req.downloadHandler?.text);
                    // A usable answer needs both a 200 status and a non-empty custom token;
                    // anything else shows the server's own error text when present and opens the
                    // code quiz again.
                    if (req.responseCode == 200 && !string.IsNullOrEmpty(reply?.custom_token))
                    {
                        SignInWithCustomToken(reply.custom_token);
                    }
                    else
                    {
                        ZipShareToast.ShowFailure(!string.IsNullOrEmpty(reply?.error)
                            ? reply.error
                            : "Couldn't reach MiriRo — check your internet connection (or an ad blocker blocking cloudfunctions.net), then try again.");
                        // Reopening the quiz keeps any waiting continuation, so a corrected code
                        // still resumes the original action.
                        ShowSignInQuiz();
                    }
                }
                finally { req.Dispose(); }
            };
        }

        // Trades a custom token for a refresh token + fresh id token; everything after this runs
        // off the refresh token.
        static void SignInWithCustomToken(string customToken)
        {
            var body = JsonUtility.ToJson(new CustomTokenRequest { token = customToken, returnSecureToken = true });
            var req  = JsonPost($"https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken?key={ApiKey}", body);

            req.SendWebRequest().completed += _ =>
            {
                try
                {
                    var reply = Parse<SignInReply>(req.downloadHandler?.text);
                    // On failure the stored continuation is left in place; it runs only after a
                    // later sign-in that reaches the email lookup, or is dropped if that sign-in
                    // quiz is cancelled.
                    if (req.result != UnityWebRequest.Result.Success || string.IsNullOrEmpty(reply?.refreshToken))
                    {
                        ZipShareToast.ShowFailure("Signing in didn't complete. Press Sign in and try again.");
                        return;
                    }

                    // The refresh token is written before the email lookup, so IsSignedIn is
                    // already true even if that lookup fails.
                    PlayerPrefs.SetString(RefreshTokenKey, reply.refreshToken);
                    PlayerPrefs.Save();
                    CacheIdToken(reply.idToken, reply.expiresIn);
                    FetchEmail(reply.idToken);
                }
                finally { req.Dispose(); }
            };
        }

        static void FetchEmail(string idToken)
        {
            var body = JsonUtility.ToJson(new LookupRequest { idToken = idToken });
            var req  = JsonPost($"https://identitytoolkit.googleapis.com/v1/accounts:lookup?key={ApiKey}", body);

            req.SendWebRequest().completed += _ =>
            {
                try
                {
                    var reply = Parse<LookupReply>(req.downloadHandler?.text);
                    // An absent, empty or unparsable user list leaves email and uid as they were,
                    // and the sign-in still counts as successful, since the refresh token was
                    // already stored.
                    var user  = reply?.users is { Length: > 0 } ? reply.users[0] : null;
                    var email = user?.email;
                    if (!string.IsNullOrEmpty(email)) PlayerPrefs.SetString(EmailKey, email);
                    if (!string.IsNullOrEmpty(user?.localId)) PlayerPrefs.SetString(UidKey, user.localId);
                    PlayerPrefs.Save();

                    ZipShareToast.ShowSuccess(string.IsNullOrEmpty(email)
                        ? "Signed in! Publishing now goes through your account."
                        : $"Signed in as {email}. Publishing now goes through your account.");

                    // The continuation is cleared before it runs, so it fires at most once even if
                    // it starts another sign-in.
                    var resume = _onSignedIn;
                    _onSignedIn = null;
                    resume?.Invoke();
                }
                finally { req.Dispose(); }
            };
        }

        // ── refresh-token session ──────────────────────────────────────────────────

        /// <summary>A current id token for signing requests into the project, refreshing if needed.
        /// Null when there's no refresh token on this machine — callers ask the user to sign in.</summary>
        public static void GetFreshIdToken(Action<string> onDone)
        {
            var refresh = PlayerPrefs.GetString(RefreshTokenKey, "");
            if (string.IsNullOrEmpty(refresh)) { onDone(null); return; }
            // The cached token is reused only while it is non-null and the clock is before
            // _cachedUntil; ForgetIdToken and ForgetSession reset both, so the next call always
            // goes to the token endpoint.
            if (_cachedIdToken != null && DateTime.UtcNow < _cachedUntil) { onDone(_cachedIdToken); return; }

            // The token endpoint takes a form-encoded body, so the refresh token is URL-escaped
            // here rather than sent as JSON.
            var body = Encoding.UTF8.GetBytes("grant_type=refresh_token&refresh_token=" + UnityWebRequest.EscapeURL(refresh));
            var req  = new UnityWebRequest($"https://securetoken.googleapis.com/v1/token?key={ApiKey}", "POST")
            {
                uploadHandler   = new UploadHandlerRaw(body),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout         = 30,
            };
            req.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");

            req.SendWebRequest().completed += _ =>
            {
                try
                {
                    var reply = Parse<RefreshReply>(req.downloadHandler?.text);
                    if (req.result == UnityWebRequest.Result.Success && !string.IsNullOrEmpty(reply?.id_token))
                    {
                        // When the reply carries a refresh token it replaces the stored one; when
                        // it doesn't, the old one stays in use.
                        if (!string.IsNullOrEmpty(reply.refresh_token))
                        {
                            PlayerPrefs.SetString(RefreshTokenKey, reply.refresh_token);
                            PlayerPrefs.Save();
                        }
                        CacheIdToken(reply.id_token, reply.expires_in);
                        onDone(reply.id_token);
                    }
                    else
                    {
                        // Revoked or otherwise void — forget it, so the next publish asks to sign in.
                        if (req.responseCode == 400)
                        {
                            ForgetSession();
                            ZipShareToast.ShowFailure("Your sign-in expired — press Sign in to reconnect your account.");
                        }
                        onDone(null);
                    }
                }
                finally { req.Dispose(); }
            };
        }

        static void CacheIdToken(string idToken, string expiresInSeconds)
        {
            _cachedIdToken = idToken;
            // The expiry arrives as a string; when it is missing or unparsable, 3600 seconds is
            // assumed.
            var secs = double.TryParse(expiresInSeconds, out var s) ? s : 3600;
            // Expiry is pulled five minutes early but never below one minute ahead: a 3600-second
            // token is kept 3300 seconds, while a 200-second token is still kept 60 seconds rather
            // than going negative.
            _cachedUntil = DateTime.UtcNow.AddSeconds(Math.Max(60, secs - 300));   // refresh five minutes early
        }

        /// <summary>The pen names this account owns. Null when the answer can't be had (the caller
        /// then says so, rather than offering an empty menu that looks like an account with nothing
        /// in it).</summary>
        public static void GetPenNames(Action<List<string>> onDone)
        {
            GetFreshIdToken(idToken =>
            {
                // An empty id token means there is no session or the refresh failed; the caller
                // gets null either way.
                if (string.IsNullOrEmpty(idToken)) { onDone(null); return; }   // not signed in

                var req = JsonPost(AccountEndpoint + "?action=pen-names", "{}");
                // The id token goes in the bearer header; the account function checks it on every
                // call.
                req.SetRequestHeader("Authorization", $"Bearer {idToken}");

                req.SendWebRequest().completed += _ =>
                {
                    try
                    {
                        var reply = Parse<PenNamesReply>(req.downloadHandler?.text);

                        // A transport failure, an unparsable body or ok being false all give null,
                        // never an empty list.
                        if (req.result != UnityWebRequest.Result.Success || reply == null || !reply.ok)
                        {
                            Debug.LogWarning($"[MiriRoAccount] pen names: {req.responseCode} {req.error}");
                            onDone(null);
                            return;
                        }

                        // Entries with an empty pen name are skipped, so an account whose entries
                        // are all blank yields an empty list rather than null.
                        var names = new List<string>();
                        if (reply.pen_names != null)
                            foreach (var entry in reply.pen_names)
                                if (!string.IsNullOrEmpty(entry.pen_name)) names.Add(entry.pen_name);
                        onDone(names);
                    }
                    finally { req.Dispose(); }
                };
            });
        }

        /// <summary>Drop the cached id token now, so the next GetFreshIdToken trades the refresh
        /// token in for a fresh one.</summary>
        public static void ForgetIdToken()
        {
            _cachedIdToken = null;
            _cachedUntil   = DateTime.MinValue;
        }

        /// <summary>
        /// Clears both the stored session and the in-memory id token, so IsSignedIn turns false and
        /// the next GetFreshIdToken returns null without a request.
        /// </summary>
        public static void ForgetSession()
        {
            PlayerPrefs.DeleteKey(RefreshTokenKey);
            PlayerPrefs.DeleteKey(EmailKey);
            PlayerPrefs.DeleteKey(UidKey);
            PlayerPrefs.Save();
            _cachedIdToken = null;
            _cachedUntil   = DateTime.MinValue;
        }

        /// <summary>
        /// Shared builder for the JSON posts, with the same 30-second timeout as the hand-built
        /// requests.
        /// </summary>
        static UnityWebRequest JsonPost(string url, string json)
        {
            var req = new UnityWebRequest(url, "POST")
            {
                uploadHandler   = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout         = 30,
            };
            req.SetRequestHeader("Content-Type", "application/json");
            return req;
        }

        /// <summary>
        /// An empty body or a JSON parse exception becomes null, so every caller treats unreadable
        /// replies the same way as failures.
        /// </summary>
        static T Parse<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return JsonUtility.FromJson<T>(json); } catch { return null; }
        }

        // ── wire types ─────────────────────────────────────────────────────────────

        [Serializable] class RedeemRequest      { public string code; }
        [Serializable] class RedeemReply        { public string custom_token; public string error; }

        [Serializable] class CustomTokenRequest { public string token; public bool returnSecureToken; }
        /// <summary>
        /// The sign-in reply uses camelCase, unlike the refresh reply, and gives its expiry as a
        /// string.
        /// </summary>
        [Serializable] class SignInReply        { public string idToken; public string refreshToken; public string expiresIn; }

        [Serializable] class LookupRequest      { public string idToken; }
        [Serializable] class LookupReply        { public LookupUser[] users; }
        [Serializable] class LookupUser         { public string email; public string localId; }

        /// <summary>
        /// Field names follow the token endpoint's snake_case reply; JsonUtility matches fields by
        /// exact name.
        /// </summary>
        [Serializable] class RefreshReply       { public string id_token; public string refresh_token; public string expires_in; }

        [Serializable] class PenNamesReply      { public bool ok; public PenNameEntry[] pen_names; }
        [Serializable] class PenNameEntry       { public string slug; public string pen_name; }
    }
}
