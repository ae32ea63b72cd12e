/*
 * Fixed integer codes for application kinds; Unknown is -1, outside 0–4.
 */
namespace Brimeto.Launcher
{
	enum AppType
	{
		Unknown = -1,
		Windows = 0,
		AutoCAD = 1,
		Revit = 2,
		ExcelTemplate = 3,
		Civil3D = 4
	}

}
