/*
 * Signature for handlers that take the raising object and a PlaceEventArgs carrying one Place.
 */
namespace CbModel
{
    public delegate void PlaceEventHandler(object sender, PlaceEventArgs e);
	
}
