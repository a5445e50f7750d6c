/*
 * Picks the later of a full-sync and a quick-sync timestamp and flags whether the quick one won; a
 * null loses to any value.
 */
using System;

namespace GraphConnector.Helpers
{
	public static class DateTimeHelpers
	{
		public static void LatestSync
		(
			DateTime? fullSyncTimestamp,
			DateTime? quickSyncTimestamp,
			out DateTime? timestamp,
			out bool isQuickSync
		)
		{
			if ( fullSyncTimestamp == null && quickSyncTimestamp == null )
			{
				timestamp = null;
				isQuickSync = false;
			}
			else if ( fullSyncTimestamp == null )
			{
				timestamp = quickSyncTimestamp;
				isQuickSync = true;
			}
			else if ( quickSyncTimestamp == null || fullSyncTimestamp.Value > quickSyncTimestamp.Value )
			{
				timestamp = fullSyncTimestamp;
				isQuickSync = false;
			}
			else
			{
				timestamp = quickSyncTimestamp;
				isQuickSync = true;
			}
		}
	}
}
