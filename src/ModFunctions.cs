using System.IO;
namespace FFX2_Toolpack;

internal static class ModFunctions
{
	public static void DeleteFileIfExist(string path)
	{
		if (File.Exists(path))
		{
			File.Delete(path);
		}
	}

	// Rounds value up to the next multiple of alignment, e.g. 5000 and 2048 give 6144.
	public static long CalcAlignment(long value, int alignment)
	{
		return (value + alignment - 1) / alignment * alignment;
	}

	// GenerateNewLBA writes flag 1 for a compressed file and 0 for a plain one.
	public static bool IsCompressed(int flag)
	{
		return flag == 1;
	}
}
