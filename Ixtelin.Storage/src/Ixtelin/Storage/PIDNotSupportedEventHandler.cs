/*
 * Event handler type that receives PIDNotSupportedEventArgs and returns nothing.
 */
namespace Ixtelin.Storage
{
    public delegate void PIDNotSupportedEventHandler(PIDNotSupportedEventArgs e);
}
