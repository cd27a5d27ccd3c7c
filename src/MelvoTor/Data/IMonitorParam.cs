/*
 * Contract for monitor settings that expose, clear and recreate a filter list.
 */
using Sherpa.SherpaBSTier;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Topos.ToposExceptions;

namespace MelvoTor.Data
{
	public interface IMonitorParam
	{
		void DeleteFilterList();

		ColFilterList FilterList { get; }

		ColFilterList GetNewFilterList();
	}
}
