/*
 * Stand-in for MaterialDesignExtensions' MaterialWindow: a plain WPF Window. The windows built on it
 * take their look from the resources they load themselves.
 */
using System.Windows;

namespace MaterialDesignExtensions.Controls
{
    public class MaterialWindow : Window
    {
    }
}
