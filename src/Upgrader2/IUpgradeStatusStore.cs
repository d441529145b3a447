/*
 * A store of on/off flags, kept per upgrade version and phase.
 */
using System;

namespace Upgrader2
{
	public interface IUpgradeStatusStore
	{
		void RemoveAllStatus(Version ver);
		void SetStatus(Version ver, UpgradeStatus status, bool value);
		bool IsSet(Version ver, UpgradeStatus status);
	}
}
