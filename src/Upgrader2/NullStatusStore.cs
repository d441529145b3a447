/*
 * A status store that discards every change and reports each status as never set.
 */
using System;

namespace Upgrader2
{
	public class NullStatusStore : IUpgradeStatusStore
	{

		public void RemoveAllStatus(Version ver)
		{
		}

		public void SetStatus(Version ver, UpgradeStatus status, bool value)
		{
		}

		public bool IsSet(Version ver, UpgradeStatus status)
		{
			return false;
		}
	}
}
