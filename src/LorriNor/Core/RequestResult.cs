/*
 * Content types for POST bodies, app-level status codes, and the record RestService returns for
 * each request.
 */
namespace LorriNor.Core
{	
	public enum ContentType
	{
		Json,
		FormUrlEncoded
	}
	
	public enum StatusCode
	{
	    Success,
	    Forbidden,
	    Unauthorised,
  		BadRequest,
		NoNetwork,
	    Failed
	}
	
	public class RequestResult
	{
		public StatusCode StatusCode { get; set; }
		public string StatusDescription { get; set; }
		public string Response { get; set; }
	}
}
