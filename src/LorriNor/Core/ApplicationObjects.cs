/*
 * Outcome codes for general operations and for attempts to start a challenge.
 */
namespace LorriNor.Core
{
	public enum Result
	{
		Success,
		Unauthorised,
		NoNetwork,
		Failed,
		FailedDemoUser
	}
	
	public enum ChallengeStartResult
	{
		Success,
		AlreadyStarted,
		AlreadyComplete,
		StatusPending,
		StatusExpired,
		CurrentChallengeActive
	}
}
