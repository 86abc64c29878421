/*
 * Signature for handlers that take the raising object and its ItemEventArgs.
 */
namespace CbModel
{
    public delegate void ItemEventHandler(object sender, ItemEventArgs e);
   	
}
