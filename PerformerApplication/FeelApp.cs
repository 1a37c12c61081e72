/*
 * Links the performer to the FeelApp service through plain HTTP GET requests. Init runs three
 * steps in strict order, each only if the one before succeeded: fetch a partner token, trade it
 * with the performer id for an auth token, then query the status. Unless the status shows both
 * authenticated and online as "True", FeelAppForm is shown modally. Tokens, the performer id and
 * the last status live in static fields shared by all methods, so Init must run before
 * CheckUserStatus can be reused. Each response is flattened into path/value pairs and searched by
 * key.
 */
namespace Performer_Application_v5.x
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  
  using Newtonsoft.Json;

  /// <summary>Description of FeelApp.</summary>
  internal class FeelApp
  {
    /// <summary>
    /// Fixed partner identifier placed in the path of the first request.
    /// </summary>
    private static string token = "YOUR_PARTNER_TOKEN";

    /// <summary>
    /// Set by GetPartnerToken and sent with the auth and status requests.
    /// </summary>
    private static string partnerToken = "";

    /// <summary>
    /// Set by GetPartnerAuthorization and handed to FeelAppForm.
    /// </summary>
    private static string authToken = "";

    /// <summary>
    /// Status flags kept as text. A JSON true arrives as a .NET bool whose ToString gives "True",
    /// which is what the comparisons expect.
    /// </summary>
    private static string authenticated = "";

    private static string online = "";

    private static int modelId = 0;

    private const string baseURL = "https://api.feel-app.com/api/v1";

    private static App app;

    private static string pathToCheck = "";

    /// <summary> Pathe to check again</summary>
    public static string UserPathToCheck
    {
      get
      {
        return pathToCheck;
      }

      set
      {
        pathToCheck = value;
      }
    }

    /// <summary>
    /// Makes sure the user is authenticated against FeelApp:
    /// first gets the partner token, then the authentication token used for communications with FeelApp,
    /// then checks the user status and shows the QR code page if authenticated or online is not "True".
    /// </summary>
    /// <param name="app">App application</param>
    /// <returns>Return true to continue, false if the FeelApp connection failed</returns>
    public static bool Init(App app)
    {
      bool retVal = false;

      FeelApp.app = app;  // set so can us in ideas message box
      // The performer id goes into the auth and status paths.
      modelId = app.Performer.Id;

      // first we need to get partner token that will then call to get authentication
      // token to use for communications with feelApp
      retVal = GetPartnerToken();

      // next get the authentication token to use for communications with feelApp
      if (retVal == true)
      {
        retVal = GetPartnerAuthorization(partnerToken);
      }

      // check the status and show the QR code page if authed or online is not "True"
      if (retVal == true)
      {
        retVal = GetQRCode(authToken);
      }


      return retVal;
    }

    /// <summary>
    /// Gets the partner token.
    /// </summary>
    /// <returns>Return true if ok if false fail </returns>
    private static bool GetPartnerToken()
    {
      bool retVal;

      string url = baseURL + "/partner/" + token + "/token";

      string response;
      // If the request fails, partnerToken keeps its earlier value and Init stops here.
      retVal = HTTPGetRequest(url, out response);

      if (retVal == true)
      {
        ArrayList keyVals;
        ParseJSONResponse(response, out keyVals);
        // A response without partner_token leaves an empty token, and the step fails.
        partnerToken = FindValueForKey("partner_token", keyVals);
        retVal = (partnerToken != "");
      }

      return retVal;
    }

    /// <summary>
    /// Gets the partner authorization.
    /// </summary>
    /// <param name="pToken">The p token.</param>
    /// <returns>Retrun true ok.</returns>
    private static bool GetPartnerAuthorization(string pToken)
    {
      bool retVal;

      string url = baseURL + "/user/" + modelId + "/auth?partner_token=" + pToken;

      string response;
      retVal = HTTPGetRequest(url, out response);

      if (retVal == true)
      {
        ArrayList keyVals;
        ParseJSONResponse(response, out keyVals);
        // As with the partner token, a missing auth_token gives an empty string and the step
        // fails.
        authToken = FindValueForKey("auth_token", keyVals);
        retVal = (authToken != "");
      }

      return retVal;
    }

    /// <summary>
    /// Gets the QR code.
    /// </summary>
    /// <param name="authToken">The auth token.</param>
    /// <returns>True is ok false is not</returns>
    private static bool GetQRCode(string authToken)
    {
      // Update the the status
      string url = baseURL + "/user/" + modelId + "/status?partner_token=" + partnerToken;
      // Called to refresh authenticated and online; a failed check, or those two fields, decide
      // the branch below.
      if (CheckUserStatus(url) && authenticated == "True")
      {
        return true;
      }
      else
      {
        // The whole Init succeeds only if this form closes with DialogResult true.
        FeelAppForm form = new FeelAppForm(app, authToken, url);
        form.ShowDialog();

        if (form.DialogResult == true)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
    }

    /// <summary>Checks the user status.</summary>
    /// <param name="pathToCheck">The path to check.</param>
    /// <returns>True if OK and now online etc else false.</returns>
    public static bool CheckUserStatus(string pathToCheck)
    {
      // A null path reports offline without sending any request.
      if (pathToCheck == null)
      {
        return false;
      }

      // save so can get back in if we need to print
      UserPathToCheck = pathToCheck;
      bool retVal;
      string response;

      retVal = HTTPGetRequest(pathToCheck, out response);

      if (retVal == true)
      {
        ArrayList keyVals;
        ParseJSONResponse(response, out keyVals);
        authenticated = FindValueForKey("authenticated", keyVals);
        online = FindValueForKey("online", keyVals);
      }

      // The result is true only when the request succeeded and online is "True". If the request
      // failed, the flags keep the values from the previous check.
      if (retVal == true && online == "True")
      {
        retVal = true;
      }
      else
      {
        retVal = false;
      }

      return retVal;
    }

    /// <summary>Gets the HTTP.</summary>
    /// <param name="path">The path.</param>
    /// <param name="response">The response.</param>
    /// <returns>True if ok, false it not</returns>
    public static bool HTTPGetRequest(string path, out string response)
    {
      response = "";
      WebResponse resp = null;
      try
      {
        // Any exception is caught and returns false with an empty response. This includes the
        // WebException that HTTP requests raise for error status codes.
        WebRequest request = WebRequest.Create(path);

        // Get the response.
        resp = request.GetResponse();

        // Get the stream containing content returned by the server.
        Stream dataStream = resp.GetResponseStream();

        // Open the stream using a StreamReader for easy access.
        StreamReader reader = new StreamReader(dataStream);

        // Read the content.
        response = reader.ReadToEnd();

        // Cleanup the streams and the response.
        reader.Close();
        resp.Close();
        return true;
      }
      catch (Exception)
      {
        if (resp != null)
        {
          resp.Close();
        }
        return false;
      }
    }

    /// <summary>Parses the json response.</summary>
    /// <param name="json">The json.</param>
    /// <param name="keyVals">The key vals.</param>
    private static void ParseJSONResponse(string json, out ArrayList keyVals)
    {
      keyVals = new ArrayList();
      var reader = new JsonTextReader(new StringReader(json));
      while (reader.Read())
      {
        // Only scalar tokens are kept; nulls, objects, arrays and strings that Json.NET reads as
        // dates are skipped. Each value is stored under its path, so {"online":true} yields
        // ("online","True"), while a nested field gets a dotted path such as "data.online".
        if (reader.TokenType == JsonToken.Boolean ||
            reader.TokenType == JsonToken.Float ||
            reader.TokenType == JsonToken.Integer ||
            reader.TokenType == JsonToken.String)
        {
          keyVals.Add(new KeyValuePair<string, string>(reader.Path, reader.Value.ToString()));
        }
      }
    }

    /// <summary>Finds the value for key.</summary>
    /// <param name="key">The key.</param>
    /// <param name="keyVals">The key vals.</param>
    /// <param name="defaultValue">The default value.</param>
    /// <returns>The value.</returns>
    private static string FindValueForKey(string key, ArrayList keyVals, string defaultValue = "")
    {
      // Returns the first exact path match. A nested or missing key falls back to defaultValue,
      // which is an empty string for every caller here.
      foreach (KeyValuePair<string, string> keyVal in keyVals)
      {
        if (keyVal.Key == key)
        {
          return keyVal.Value;
        }
      }

      return defaultValue;
    }
  }
}
