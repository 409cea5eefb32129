/*
 * ProgressBar subclass adding no members, giving the control its own distinct type.
 */
using System.Windows.Controls;

namespace NeatView.Controls;

public class CircularProgressBar : ProgressBar
{
}
