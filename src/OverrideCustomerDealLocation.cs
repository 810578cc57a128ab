using Il2CppScheduleOne.Economy;
using UnityEngine;

namespace CopperMesaMod
{
    // Sits on an NPC: the customer there meets for deals at Location.
    internal sealed class OverrideCustomerDealLocation : MonoBehaviour
    {
        private DeliveryLocation _location;

        /// <summary>
        /// Set straight onto the Customer on the same object, so no per-frame update is needed.
        /// </summary>
        public DeliveryLocation Location
        {
            get => _location;
            set
            {
                _location = value;
                var cust = GetComponent<Customer>();
                if (cust != null && value != null) cust.DefaultDeliveryLocation = value;
            }
        }
    }
}
