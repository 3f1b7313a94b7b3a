/*
 * Diff precision levels, trading speed for accuracy from fast to perfect.
 */
namespace TeldaVan.Core.TextDiff
{
	public enum DiffEngineLevel
	{
		FastImperfect,
		Medium,
		SlowPerfect
	}
}
