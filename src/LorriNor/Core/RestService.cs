/*
 * Wraps HttpWebRequest calls against one base endpoint and reports the outcome of sending as a
 * RequestResult rather than letting web errors escape. Each public call appends its action to the
 * stored endpoint, plus a query string for the first GET overload. It then sends the request,
 * reads the whole body as text and sets StatusCode from the outcome. Error replies from the server
 * still have their body read, so callers can inspect an error payload alongside the mapped status.
 * PostRequest also turns its dictionary into either a form string or JSON, matching the
 * Content-Type header it sets.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace LorriNor.Core
{	
	public class RestService
	{
		/// <summary>
		/// Base address; actions are concatenated onto it directly, so any separator between the
		/// two must already be part of one of them.
		/// </summary>
		string _endpoint;
		
		public RestService(string endpoint)
		{
			_endpoint = endpoint;
		}
		
		/// <summary>
		/// Builds a query string in the dictionary's enumeration order: "?" before the first pair,
		/// "&amp;" before each later one, with keys and values appended as given. For {a:"1",
		/// b:"2"} the result is "?a=1&amp;b=2"; an empty dictionary yields an empty string, so the
		/// URL gets no "?".
		/// </summary>
		string ConvertGetParametersToString(Dictionary<string, string> parameters)
	    { 
			StringBuilder stringBuilder = new StringBuilder();
			
			for (int i = 0; i < parameters.Count; i++)
			{							
				if (i == 0)
				{
					stringBuilder.Append("?");
				}
				else
				{
					stringBuilder.Append("&");
				}
				
				stringBuilder.Append(parameters.ElementAt(i).Key);
				stringBuilder.Append("=");
				stringBuilder.Append(parameters.ElementAt(i).Value);
			}
			
			return stringBuilder.ToString();
	    }
		
		/// <summary>
		/// Builds the POST body. FormUrlEncoded joins the same key=value pairs with "&amp;" and no
		/// leading "?", e.g. "a=1&amp;b=2". Json serialises the dictionary as a flat object of
		/// string properties, e.g. {"a":"1","b":"2"}.
		/// </summary>
		string ConvertPostParametersToString(Dictionary<string, string> parameters, ContentType contentType)
	    {
			StringBuilder stringBuilder = new StringBuilder();
			
			if(contentType == ContentType.FormUrlEncoded)
			{
				for (int i = 0; i < parameters.Count; i++)
				{
					if (i == 0)
					{
						stringBuilder.Append(parameters.ElementAt(i).Key);
						stringBuilder.Append("=");
						stringBuilder.Append(parameters.ElementAt(i).Value);
					}
					else
					{
						stringBuilder.Append("&");
						stringBuilder.Append(parameters.ElementAt(i).Key);
						stringBuilder.Append("=");
						stringBuilder.Append(parameters.ElementAt(i).Value);
					}
				}
				
				return stringBuilder.ToString();
			}
			else if(contentType == ContentType.Json)
			{				
				return JsonConvert.SerializeObject(parameters);
			}
			
			return string.Empty;
	    }
		
		/// <summary>
		/// Maps the status of an error reply onto StatusCode. Only 200, 403, 401 and 400 have their
		/// own values; any other status, such as 404 or 500, becomes NoNetwork.
		/// </summary>
		StatusCode GetStatusCode(HttpStatusCode httpStatusCode)
		{
			switch(httpStatusCode)
			{
				case HttpStatusCode.OK:
					return StatusCode.Success;
					
				case HttpStatusCode.Forbidden:
					return StatusCode.Forbidden;
					
				case HttpStatusCode.Unauthorized:
					return StatusCode.Unauthorised;
					
				case HttpStatusCode.BadRequest:
					return StatusCode.BadRequest;
					
				default:
					return StatusCode.NoNetwork;
			}
		}
	 
		/// <summary>
	    /// This function will Get a webrequest, returning it as a RequestResult.  It accepts an action and query parameters.
	    /// </summary>
		public RequestResult GetRequest(string action, Dictionary<string, string> parameters)
		{
			RequestResult requestResult = new RequestResult();
			// Starts as Failed, so any path below that does not set a status, such as an
			// unrecognised WebException, reports failure.
			requestResult.StatusCode = StatusCode.Failed;
			
			// A null or empty action is rejected before any request is built.
			if(string.IsNullOrEmpty(action))
			{
				requestResult.StatusCode = StatusCode.BadRequest;
				requestResult.StatusDescription = "You must provide a valid action.";			
				return requestResult;
			}
			
			// Prepare web request...
			var url = _endpoint + action + ConvertGetParametersToString(parameters);
			
			// The query conversion above and this Create call run outside the try. A null
			// dictionary or a malformed URL therefore throws to the caller instead of being
			// reported in the RequestResult.
			var request = (HttpWebRequest) WebRequest.Create(url);
			request.Method = "GET";
			
		    try
			{
				// An error status makes GetResponse throw WebException, so reaching the read below
				// means the request succeeded.
				using(WebResponse response = request.GetResponse())
				{					
					using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
					{
						requestResult.Response = streamReader.ReadToEnd();
						requestResult.StatusCode = StatusCode.Success;
					}
				}
		    }
			catch(WebException ex)
		    {
				// A non-null Response means the server answered with an error status. Its body and
				// status description are kept, and the code is mapped through GetStatusCode.
				if(ex.Response != null)
				{
					using(HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response)
					{					
						using (StreamReader streamReader = new StreamReader(ex.Response.GetResponseStream()))
						{
							requestResult.Response = streamReader.ReadToEnd();
							requestResult.StatusCode = GetStatusCode(httpWebResponse.StatusCode);
							requestResult.StatusDescription = httpWebResponse.StatusDescription;
						}					
					}
				}
				else
				{
					// There was no reply at all. DNS and connection failures count as NoNetwork.
					// Other WebExceptionStatus values, such as Timeout, leave the status as Failed
					// with the status name as the description.
					if(ex.Status.ToString().Equals("NameResolutionFailure"))
					{
						requestResult.StatusCode = StatusCode.NoNetwork;
						requestResult.StatusDescription = ex.Status.ToString();
					}
					else if(ex.Status.ToString().Equals("ConnectFailure"))
					{
						requestResult.StatusCode = StatusCode.NoNetwork;
						requestResult.StatusDescription = ex.Status.ToString();
					}
					else
					{
						requestResult.StatusDescription = ex.Status.ToString();
					}
				}
		    }
			catch(Exception ex)
		    {
				// Any other exception keeps Failed and stores the full exception text.
				requestResult.StatusDescription = ex.ToString();
		    }
			
		    return requestResult;
	    }
		
		/// <summary>
	    /// This function will Get a webrequest, returning it as a RequestResult.  It accepts an action.
	    /// </summary>
		public RequestResult GetRequest(string action)
		{
			// Same flow as the overload above, but the action alone forms the path and no query
			// string is added.
			RequestResult requestResult = new RequestResult();
			requestResult.StatusCode = StatusCode.Failed;
			
			if(string.IsNullOrEmpty(action))
			{
				requestResult.StatusCode = StatusCode.BadRequest;
				requestResult.StatusDescription = "You must provide a valid action.";			
				return requestResult;
			}
			
			// Prepare web request...
			var url = _endpoint + action;
			
			var request = (HttpWebRequest) WebRequest.Create(url);
			request.Method = "GET";
			
		    try
			{
				using(WebResponse response = request.GetResponse())
				{					
					using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
					{
						requestResult.Response = streamReader.ReadToEnd();
						requestResult.StatusCode = StatusCode.Success;
					}
				}
		    }
			catch(WebException ex)
		    {
				if(ex.Response != null)
				{
					using(HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response)
					{					
						using (StreamReader streamReader = new StreamReader(ex.Response.GetResponseStream()))
						{
							requestResult.Response = streamReader.ReadToEnd();
							requestResult.StatusCode = GetStatusCode(httpWebResponse.StatusCode);
							requestResult.StatusDescription = httpWebResponse.StatusDescription;
						}					
					}
				}
				else
				{
					if(ex.Status.ToString().Equals("NameResolutionFailure"))
					{
						requestResult.StatusCode = StatusCode.NoNetwork;
						requestResult.StatusDescription = ex.Status.ToString();
					}
					else if(ex.Status.ToString().Equals("ConnectFailure"))
					{
						requestResult.StatusCode = StatusCode.NoNetwork;
						requestResult.StatusDescription = ex.Status.ToString();
					}
					else
					{
						requestResult.StatusDescription = ex.Status.ToString();
					}
				}
		    }
			catch(Exception ex)
		    {
				requestResult.StatusDescription = ex.ToString();
		    }
			
		    return requestResult;
	    }
		/// <summary>
		/// Sends the parameters as a request body. The header and the body format are chosen
		/// together from contentType, and the body is UTF-8 encoded. Its byte length is set as
		/// ContentLength before the request stream is opened, as HttpWebRequest requires. The body
		/// stream is closed before GetResponse, so the request is complete when the reply is
		/// awaited. Error handling matches GetRequest, with each stage also traced.
		/// </summary>
		public RequestResult PostRequest(string action, Dictionary<string, string> parameters, ContentType contentType)
		{
			RequestResult requestResult = new RequestResult();
			requestResult.StatusCode = StatusCode.Failed;
			
			if(string.IsNullOrEmpty(action))
			{
				requestResult.StatusCode = StatusCode.BadRequest;
				requestResult.StatusDescription = "You must provide a valid action.";			
				return requestResult;
			}
			
			// Prepare web request...
			var url = _endpoint + action;
			
			var request = (HttpWebRequest) WebRequest.Create(url);
			request.Method = "POST";
			
			// Any value other than FormUrlEncoded gets the JSON header.
			if(contentType == ContentType.FormUrlEncoded)
			{
				request.ContentType = "application/x-www-form-urlencoded";
			}
			else
			{
				request.ContentType = "application/json";
			}
			
			// Built outside the try, so a null dictionary throws to the caller.
			var postData = ConvertPostParametersToString(parameters, contentType);
			var data = Encoding.UTF8.GetBytes(postData);
			
			Logger.Trace("Request Body:  {0}", postData);
			
			// Uses the UTF-8 byte count, not the string length. For example, "é" is one character
			// but two bytes.
			request.ContentLength = data.Length;
			
			try
			{
				using(Stream stream = request.GetRequestStream())
				{
					stream.Write(data, 0, data.Length);
					stream.Flush();
				}
				
				using(WebResponse response = request.GetResponse())
				{					
					using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
					{
						requestResult.Response = streamReader.ReadToEnd();
						requestResult.StatusCode = StatusCode.Success;
					}
				}
				
				Logger.Trace("Reponse:  {0}", requestResult.Response);
				Logger.Trace("Reponse StatusCode:  {0}", requestResult.StatusCode);
		    }
			catch(WebException ex)
		    {
				Logger.Trace("WebException:  {0}", ex);
				
				if(ex.Response != null)
				{
					using(HttpWebResponse httpWebResponse = (HttpWebResponse)ex.Response)
					{					
						using (StreamReader streamReader = new StreamReader(ex.Response.GetResponseStream()))
						{
							requestResult.Response = streamReader.ReadToEnd();
							requestResult.StatusCode = GetStatusCode(httpWebResponse.StatusCode);
							requestResult.StatusDescription = httpWebResponse.StatusDescription;
							Logger.Trace("WebException Reponse:  {0}", requestResult.Response);
							Logger.Trace("WebException StatusCode:  {0}", requestResult.StatusCode);
						}
					}
				}
				else
				{
					if(ex.Status.ToString().Equals("NameResolutionFailure"))
					{
						requestResult.StatusCode = StatusCode.NoNetwork;
						requestResult.StatusDescription = ex.Status.ToString();
					}
					else if(ex.Status.ToString().Equals("ConnectFailure"))
					{
						requestResult.StatusCode = StatusCode.NoNetwork;
						requestResult.StatusDescription = ex.Status.ToString();
					}
					else
					{
						requestResult.StatusDescription = ex.Status.ToString();
					}
				}
		    }
			catch(Exception ex)
		    {
				requestResult.StatusDescription = ex.ToString();
		    }
			
		    return requestResult;
	    }
	}
}
