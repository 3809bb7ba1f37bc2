/*
 * Mod callback contract receiving the StatisticsManager through OnSendingStatisticsData.
 */
using Statistics;
namespace ModLoaderInterfaces;

public interface IOnSendingStatisticsData : IModCallbackConsumer
{
	void OnSendingStatisticsData(StatisticsManager stats);
}
