/*
 * Holds the shapes that the reservation endpoints deserialize into. ResourceDashboard comes from
 * ResourceReservation.GetDashboard and carries per-type Detail rows and PaymentMethod totals.
 * NewReservationDetail comes from ResourceReservationDetail.GetReservationDetail and carries the
 * line's client, zone, store, period and extras. These types only carry data, and none of them
 * calls the server.
 */
using Logging;
using System;
using System.Collections.Generic;

namespace RestaurantApp.Model
{
    public class Detail
    {
        public long ResourceTypeId { get; set; }
        public string Name { get; set; }
        public int TotalOfSeats { get; set; }
        public double MaxValue { get; set; }
        public int Stock { get; set; }
        public double SoldSeats { get; set; }
        public double SoldValue { get; set; }
        public float OcupationPercent { get; set; }
    }

    public class PaymentMethod
    {
        public int MethodID { get; set; }
        public string MethodName { get; set; }
        public double Total { get; set; }
    }

    public class ResourceDashboard
    {
        public double TotalOccupationIndex { get; set; }
        public double BilledAmountIndex { get; set; }
        public double BilledAmount { get; set; }
        public List<Detail> Details { get; set; }
        public List<PaymentMethod> PaymentMethods { get; set; }
    }

    public class NewReservationDetail
    {
        public long ResourceMatrixID { get; set; }
        public long ResourceReservationDetailID { get; set; }
        public string MatrixLabel { get; set; }
        public int StatusID { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public long ResourceReservationID { get; set; }
        public long ResourceZoneID { get; set; }
        public string StoreName { get; set; }
        public string ResourceName { get; set; }
        public string Date { get; set; }

        /// <summary>
        /// Parses Date with DateTime.Parse on every read, so a null or malformed Date throws here
        /// rather than during deserialization.
        /// </summary>
        public DateTime DateT
        {
            get
            {
                return DateTime.Parse(Date);
            }
        }

        public string PeriodName { get; set; }

        public List<ResourceReservationDetailExtra> Extras { get; set; }
    }
}
