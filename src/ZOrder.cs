namespace CopyCourier
{
    public static class ZOrder
    {
        /// <summary>
        /// The overlay is raised to the top again when a parking walk has just begun, or when a
        /// delivery with an id above every one seen so far appears.
        /// </summary>
        public static bool RaiseDue(bool wasParking, bool parking, int lastDelivery, int newMaxId)
        {
            return (parking && !wasParking) || newMaxId > lastDelivery;
        }
    }
}
