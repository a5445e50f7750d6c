using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions.Logging;
using System.Collections.Generic;

namespace GraphConnector
{
	/// <summary>
	/// Manages logging for the GraphConnector extension application using NLog.
	/// </summary>
	public class GraphConnectorExtensionsNLogManager : ExtensionsNLogLogManager
	{
		/// <summary>
		/// Defined as static fields so the flag exists before any filter or configuration reads it;
		/// filters that mask sync log messages can check it to decide whether user e-mail addresses
		/// appear.
		/// </summary>
		public static readonly SensitivityFlag HideUserEmails = SensitivityFlag.Define(
			"HIDE_USER_EMAILS",
			"Hide User E-mail Addresses",
			@"Specifies whether the e-mail addresses of users can be included in sync log messages.");

		/// <summary>
		/// Kept separate from the e-mail flag so directory IDs can be shown or hidden on their own.
		/// </summary>
		public static readonly SensitivityFlag HideUserEntraIDs = SensitivityFlag.Define(
			"HIDE_USER_ENTRA_IDS",
			"Hide User Entra IDs",
			@"Specifies whether the Entra ids of users can be included in sync log messages.");

		/// <summary>
		/// Returns default sensitivity filters for this manager.
		/// </summary>
		/// <returns>The default sensitivity filters.</returns>
		public override List<ILogSensitivityFilter> GetDefaultSensitivityFilters()
		{
			// Starting from the base list keeps the framework's own filters; the two added here
			// run alongside them.
			var list = base.GetDefaultSensitivityFilters();

			list.Add(new Logging.Sensitivity.Filters.IdentityLogSensitivityFilter());
			list.Add(new Logging.Sensitivity.Filters.MFilesIdentityLogSensitivityFilter());

			return list;
		}
	}
}
