/*
 * Stand-in for MaterialDesignThemes' PackIconKind: the icon names this product uses, either named in
 * its code or built there from a name (Number4Circle..Number9Circle, CircleSlice1..CircleSlice7).
 */
namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Circle,
        CircleSlice1,
        CircleSlice2,
        CircleSlice3,
        CircleSlice4,
        CircleSlice5,
        CircleSlice6,
        CircleSlice7,
        CircleSlice8,
        Contacts,
        EmailAlert,
        FileQuestionOutline,
        HelpCircle,
        HourglassEmpty,
        Infinity,
        Number4Circle,
        Number5Circle,
        Number6Circle,
        Number7Circle,
        Number8Circle,
        Number9Circle,
        Timer,
        TimerSand,
    }
}
