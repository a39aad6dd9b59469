/*
 * Reads the M_MA_MS option once, trimmed, for program-wide use.
 */
namespace SeldaVia;

using static DalnoLio.Sys;

internal sealed class Setting
{
	internal static readonly string M_MA_MS = Option["M_MA_MS"].ToString().Trim();
}
