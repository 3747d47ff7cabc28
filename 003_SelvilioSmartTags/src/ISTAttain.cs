/*
 * Contract of an action plug-in. Action.InvokeVerb loads the verb's assembly and calls
 * InvokeAction on every type of the matching namespace that implements it.
 */
namespace Selvilio.SmartTags
{
	public interface ISTAttain
	{
		// sVerbDetails is the verb's VERBID element from the profile; the last two arguments are
		// the local WSDL copy and the web service URL from Config
		void InvokeAction(string sVerbDetails, string ApplicationName, ref object Target, ref SmartTagLib.ISmartTagProperties Properties, string strWSDLFullFilePath, string strWebServicesURL);
	}
}
