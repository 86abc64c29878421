/*
 * Signature for handlers that take the raising object and its ContactListEventArgs.
 */
namespace CbModel
{
    public delegate void ContactListEventHandler(object sender, ContactListEventArgs e);   
}
