/*
 * Event data holding one Place, exposed through a read-only property.
 */
using System;

namespace CbModel
{
    public class PlaceEventArgs : EventArgs
    {
        private Place place;


        /// <summary>
        /// Stores the argument as given, including null.
        /// </summary>
        public PlaceEventArgs(Place place)
        {
            this.place = place;
        }

        public Place Place
        {
            get { return place; }
        }
    }
}
