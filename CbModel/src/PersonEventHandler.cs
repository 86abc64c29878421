/*
 * Signature for handlers that take the raising object and its PersonEventArgs.
 */
namespace CbModel
{
    public delegate void PersonEventHandler(object sender, PersonEventArgs e);
}
