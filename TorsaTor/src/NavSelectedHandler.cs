/*
 * Signature for handlers notified of a navigation choice, carrying NavEventArgs.
 */
namespace TorsaTor
{
    public delegate void NavSelectedHandler(object sender, NavEventArgs e);
}
