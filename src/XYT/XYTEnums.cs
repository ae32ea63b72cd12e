/*
 * Declares action, dimension and shape enumerations whose integer values come from member order,
 * so inserting or reordering members shifts them.
 */
namespace Brimeto.XYT
{
    public enum ActionType
    {
        /// <summary>
        /// None is 0, the default value of an unset ActionType.
        /// </summary>
        None,
        NewTable,
        AddPoints,
        DeletePointsBySelection,
        DeletePointsByRange,
        ModifyFormat,
        JoinTables,
        NumberBlocksByName,
        NumberBlocks,
        NumberLines,
        DivideTable,
        InheritFormat,
        ResetRotation,
        SetTableFirstNumber,
        RenumberPointsByAxis,
        RenumberPointsByCurve,
        LinkPointWithBlock,
        LinkPointsWithBlocks,
        Number3DLines,
    }

    public enum Dimension
    {
        D2,
        D3
    }

    public enum Shapes
    {
        Circle,
        Rectangle,
        Slot
    }

}
