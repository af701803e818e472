/*
 * Logs a user in through a web endpoint and passes the returned identity to the other scene
 * components. The typed credentials are cached by setUsername and setPasword, and the login button
 * starts a coroutine that posts them as JSON. On success the user record goes to the HTTP and
 * user-data components, and the login panel and web view are hidden. A second request for a
 * per-user web token runs alongside, and its token is forwarded to the same two components.
 */
using System.Collections; // ✅ Required for IEnumerator
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking; // ✅ Needed for UnityWebRequest
using TMPro;
using Vuplex.WebView;

public class UserLogin : MonoBehaviour
{
    public TMP_InputField usernameField;
    public TMP_InputField passwordField;
    public TMP_Text errorText;
    public GameObject LoginPanel;
    /// <summary>
    /// Set only by setUsername and setPasword. The login coroutine reads these cached values rather
    /// than the input fields' text, so they must be set before the button is clicked.
    /// </summary>
    private string username_ = "";
    private string password_ = "";

    [SerializeField] private httpRequest httpReqScript;
    [SerializeField] private UserData userDataScript;
    [SerializeField] private QuizChair quizChairScript;
    [SerializeField] private CanvasWebViewPrefab webViewPrefab;
    [SerializeField] private FsilsCheck FsilsCheckScript;

    /// <summary>
    /// Sent as the bearer Authorization header on both the login request and the web-token request.
    /// </summary>
    [SerializeField] private string token = "";

    public string loginUrl = "https://portal.example/wp-json/custom-api/v1/login";


    /// <summary>
    /// Runs each time the object is enabled, not only once, so reopening the panel puts the caret
    /// back in the username field.
    /// </summary>
    void OnEnable()
    {
        StartCoroutine(FocusUsernameField());
    }

    void Start()
    {
        Debug.Log("login obj active");
    }

    void Update()
	{
		if (Input.GetKeyDown(KeyCode.Tab))
		{
			HandleTabNavigation();
		}
	}

	public void setUsername(string username)
	{
        username_ = username;
	}

    public void setPasword(string password)
	{
        password_ = password;
	}

    private IEnumerator FocusUsernameField()
	{
		yield return null; // wait one frame to let UI initialize
		usernameField.Select();
		usernameField.ActivateInputField();
	}

	/// <summary>
	/// Cycles focus from username to password and from password to username. Any other selection,
	/// including none, falls back to username.
	/// </summary>
	private void HandleTabNavigation()
	{
		if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == usernameField.gameObject)
		{
			passwordField.Select();
			passwordField.ActivateInputField();
		}
		else if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == passwordField.gameObject)
		{
			usernameField.Select();
			usernameField.ActivateInputField();
		}
		else
		{
			// If focus is lost, default to username
			usernameField.Select();
			usernameField.ActivateInputField();
		}
		
	}

    public void OnLoginButtonClicked()
    {
        StartCoroutine(LoginCoroutine());
    }

    private IEnumerator LoginCoroutine()
    {
        // If either value is empty, the coroutine ends at once with no request and no message in
        // errorText.
        if (username_ != "" && password_ != "")
        {

            LoginPayload payload = new LoginPayload
            {
                username = username_,
                password = password_
            };

            string jsonData = JsonUtility.ToJson(payload);

            Debug.Log("url: " + loginUrl);

            using UnityWebRequest www = new UnityWebRequest(loginUrl, "POST");

            // A raw upload handler sends exactly the bytes it is given, so the JSON is encoded to
            // UTF-8 first.
            byte[] bodyRaw = new System.Text.UTF8Encoding().GetBytes(jsonData);
            www.uploadHandler = new UploadHandlerRaw(bodyRaw);
            www.downloadHandler = new DownloadHandlerBuffer();

            www.SetRequestHeader("Content-Type", "application/json");
            www.SetRequestHeader("Authorization", "Bearer " + token);

            Debug.Log("Sending login request to: " + www);

            // Suspends until the request finishes. After that, result separates connection, HTTP
            // and processing errors from success.
            yield return www.SendWebRequest();

            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Login failed: " + www.error);
                // The panel stays visible on failure, so the user can correct the fields and click
                // again.
                errorText.text = "Login failed: " + www.error;
            }
            else
            {
                string responseText = www.downloadHandler.text;
                Debug.Log("Login success: " + responseText);

                // JsonUtility matches JSON keys to the field names in UserResponse. A missing key
                // keeps its default, for example user_id 0 or a null string.
                UserResponse user = JsonUtility.FromJson<UserResponse>(responseText);

                // Handle user data here
                Debug.Log("User ID: " + user.user_id);
                Debug.Log("Name: " + user.firstname + " " + user.lastname);
                Debug.Log("Email: " + user.email);
                Debug.Log("Username: " + user.username);
                Debug.Log("admin boo: " + user.isAdministrator);
                Debug.Log("testuser boo: " + user.isTestUser);

                // The token coroutine runs on its own and first yields at its send. The steps
                // below therefore finish in this frame, before any web token arrives.
                StartCoroutine(GetWebTokenCoroutine(user.user_id));
                httpReqScript.setUserSysID(user.user_id);
                userDataScript.setUserName(user.username);
                userDataScript.setUserEmail(user.email);

                // A value such as " True " lowercases and trims to "true", so a test user gets
                // SetAdmin("true") whatever isAdministrator says. Otherwise the raw
                // isAdministrator string is passed through unchanged.
                if (user.isTestUser != null && user.isTestUser.ToLower().Trim() == "true")
                {
                    userDataScript.SetAdmin("true");
                }
                else
                {
                    userDataScript.SetAdmin(user.isAdministrator);
                }
                // the server keeps this connection's user id and admin flag for its commands
                userDataScript.SendSignIn(user.user_id);

                //log the user in
                LoginPanel.SetActive(false);
                // ensure that 3D webview is closed
                webViewPrefab.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Posts the id as a body such as {"userid":42} for user 42. On success the returned webtoken
    /// goes to both components; on failure it is only logged, and neither component receives a
    /// token.
    /// </summary>
    private IEnumerator GetWebTokenCoroutine(int userId)
    {
        string apiUrl = "https://portal.example/wp-json/custom-api/v1/webtoken";

        WebTokenPayload payload = new WebTokenPayload
        {
            userid = userId
        };

        string jsonData = JsonUtility.ToJson(payload);

        using UnityWebRequest www = new UnityWebRequest(apiUrl, "POST");
        byte[] bodyRaw = new System.Text.UTF8Encoding().GetBytes(jsonData);
        www.uploadHandler = new UploadHandlerRaw(bodyRaw);
        www.downloadHandler = new DownloadHandlerBuffer();

        www.SetRequestHeader("Content-Type", "application/json");
        www.SetRequestHeader("Authorization", "Bearer " + token);

        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("WebToken request failed: " + www.error);
            Debug.LogError("Request body: " + jsonData);  // Log the actual request body
        }
        else
        {
            string responseText = www.downloadHandler.text;
            Debug.Log("WebToken response received");

            // Parse the response
            WebTokenResponse webTokenResponse = JsonUtility.FromJson<WebTokenResponse>(responseText);
            string userWebToken = webTokenResponse.webtoken;
            Debug.Log("User WebToken received");
            
            //send webtoken to the httpHandling script
            httpReqScript.GetTokenFromHandler(userWebToken);
            userDataScript.setWebToken(userWebToken);
        }
    }

   
    /// <summary>
    /// JsonUtility writes public fields by name, so these names are the JSON keys the login
    /// endpoint receives.
    /// </summary>
    [System.Serializable]
    public class LoginPayload
    {
        public string username;
        public string password;
    }


    /// <summary>
    /// Both flags are kept as the server's text rather than as bools, so the comparison above works
    /// on strings.
    /// </summary>
    [System.Serializable]
    public class UserResponse
    {
        public int user_id;
        public string firstname;
        public string lastname;
        public string email;
        public string username;
        public string isAdministrator;
        public string isTestUser;
    }

    [System.Serializable]
        public class WebTokenResponse
        {
            public string webtoken;
        }

    [System.Serializable]
    public class WebTokenPayload
    {
        public int userid;
    }

}
