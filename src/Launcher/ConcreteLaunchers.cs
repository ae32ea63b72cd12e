/*
 * Declares one launcher per companion app. Each one only names the app, and for the spreadsheet
 * app its template file, while the base class chooses the host and the start path. GetAppLauncher
 * finds these classes by reflection, so adding a non-abstract subclass with a parameterless
 * constructor here is enough to make a name launchable, with no registration elsewhere.
 */
using Brimeto.Launcher;

namespace Brimeto.Launcher
{
    /// <summary>
    /// The template file name is looked up in each Office template directory in turn, and the first
    /// directory that contains it is used.
    /// </summary>
    internal class AttManLauncher : AbstractExcelTemplateAppLauncher
    {
        internal override string AppName => "AttMan";
        internal override string TemplateName => "attman.xltx";
    }

    internal class BlockSwapperLauncher : AbstractAutoCADAppLauncher
    {
        internal override string AppName => "BlockSwapper";
    }

    internal class CodifyLauncher : AbstractAutoCADAppLauncher
    {
        internal override string AppName => "Codify";
    }

    internal class DWGridLauncher : AbstractAutoCADAppLauncher
    {
        internal override string AppName => "DWGrid";
    }

    internal class PlotManLauncher : AbstractAutoCADAppLauncher
    {
        internal override string AppName => "PlotMan";
    }

    internal class RefManLauncher : AbstractAutoCADAppLauncher
    {
        internal override string AppName => "RefMan";
    }
    /// <summary>
    /// Name matching lower-cases both sides, so the mixed casing here does not affect lookup.
    /// AppNames must still stay distinct when case is ignored.
    /// </summary>
    internal class faCADesLauncher : AbstractAutoCADAppLauncher
    {
        internal override string AppName => "faCADes";
    }

    internal class XYTLauncher : AbstractAutoCADAppLauncher
    {
        internal override string AppName => "XYT";
    }

    /// <summary>
    /// Derives from the Civil3D base rather than the plain AutoCAD one, so it looks for and starts
    /// the Civil3D variant.
    /// </summary>
    internal class PSEDLauncher: AbstractCivil3DAppLauncher
    {
        internal override string AppName => "PSED";
    }

    /// <summary>
    /// The class name only has to be a valid identifier, which is why it has a leading underscore.
    /// Lookup uses the AppName "3DMeasure", not the class name.
    /// </summary>
    internal class _3DMeasureLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "3DMeasure";
    }

    internal class DALRIVIK_PrefabLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "DALRIVIK_Prefab";
    }

    internal class LeGenLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "LeGen";
    }

    internal class OverRideLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "OverRide";
    }

    internal class SectionCreatorLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "SectionCreator";
    }

    internal class CommandFinderLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "CommandFinder";
    }

    internal class DynaOneLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "DynaOne";
    }

    internal class HolmesLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "Holmes";
    }

    internal class InternalLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "Internal";
    }

    internal class QuickFamilyLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "QuickFamily";
    }

    internal class SheeetsLauncher : AbstractRevitAppLauncher
    {
        internal override string AppName => "Sheeets";
    }

}
