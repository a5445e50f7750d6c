/*
 * Two log sensitivity filters render an identity as its type followed by its id, masking the id
 * according to the sensitivity level and custom flags. The classes share identical logic, one for
 * Graph external-connector identities and one for M-Files identities. Each advertises the base
 * flags plus the hide-Entra-ID and hide-email flags, and FilterValueForLogging consults those
 * flags only at Medium level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Configuration.Logging.SensitivityFilters;
using Microsoft.Graph.Models.ExternalConnectors;
using static GraphConnector.GraphConnectorExtensionsNLogManager;
using GraphConnector.Helpers;

namespace GraphConnector.Logging.Sensitivity.Filters
{
	public class IdentityLogSensitivityFilter
		: LogSensitivityFilterBase<Identity>
	{
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			foreach (var flag in base.GetSupportedCustomFlags())
				yield return flag;

			yield return HideUserEntraIDs;
			yield return HideUserEmails;
		}

		public override string FilterValueForLogging ( Identity value, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider )
		{
			// A null identity logs as an empty string rather than failing on Type or Id.
			if ( value == null ) return string.Empty;

			switch ( level )
			{
				case LogSensitivity.Low:
					// Low sensitivity masks every recognized identifier in the id, whatever flags
					// are set.
					return $"{value.Type} {StringHelpers.HideRecognizedIdentifiers( value.Id )}";

				case LogSensitivity.Medium:
					// The flags are materialized once so the repeated Contains checks do not
					// enumerate the sequence again.
					var inputFlags = flags.ToList();

					// With both flags set the broadest mask applies, matching Low-level output;
					// otherwise each flag masks only its own kind of identifier.
					if ( inputFlags.Contains( HideUserEmails ) && inputFlags.Contains( HideUserEntraIDs ) )
						return $"{value.Type} {StringHelpers.HideRecognizedIdentifiers( value.Id )}";

					if ( inputFlags.Contains( HideUserEmails ) )
						return $"{value.Type} {StringHelpers.HideEmailAddresses( value.Id )}";

					if ( inputFlags.Contains( HideUserEntraIDs ) )
						return $"{value.Type} {StringHelpers.HideGuids( value.Id )}";

					return $"{value.Type} {value.Id}";
					
				// Any level other than Low or Medium logs the id unmasked.
				default:
					return $"{value.Type} {value.Id}";
			}
		}
	}

	public class MFilesIdentityLogSensitivityFilter
		: LogSensitivityFilterBase<Models.MFilesIdentity>
	{
		public override IEnumerable<SensitivityFlag> GetSupportedCustomFlags()
		{
			foreach ( var flag in base.GetSupportedCustomFlags() )
				yield return flag;

			yield return HideUserEntraIDs;
			yield return HideUserEmails;
		}

		public override string FilterValueForLogging ( Models.MFilesIdentity value, LogSensitivity level, IEnumerable<SensitivityFlag> flags, string format, IFormatProvider formatProvider )
		{
			if ( value == null ) return string.Empty;

			switch ( level )
			{
				case LogSensitivity.Low:
					return $"{value.Type} {StringHelpers.HideRecognizedIdentifiers( value.Id )}";

				case LogSensitivity.Medium:
					var inputFlags = flags.ToList();

					if ( inputFlags.Contains( HideUserEmails ) && inputFlags.Contains( HideUserEntraIDs ) )
						return $"{value.Type} {StringHelpers.HideRecognizedIdentifiers( value.Id )}";

					if ( inputFlags.Contains( HideUserEmails ) )
						return $"{value.Type} {StringHelpers.HideEmailAddresses( value.Id )}";

					if ( inputFlags.Contains( HideUserEntraIDs ) )
						return $"{value.Type} {StringHelpers.HideGuids( value.Id )}";

					return $"{value.Type} {value.Id}";

				default:
					return $"{value.Type} {value.Id}";
			}
		}
	}
}
