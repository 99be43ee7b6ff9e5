/*
 * Describes a kind of bookable resource in a store and builds a store's list of types from its
 * cached data. Get fetches the store through the manager, attaches that manager to each type, and
 * computes each type's priced periods by joining the store's periods with its type-period links.
 * Images and ExtraAllowed read through the attached manager, so they only work on instances that
 * went through Get. When a period is passed, Get marks it selected on each matching type and
 * returns only those types.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RestaurantApp.Model
{
    public class ResourceType : GenericObject
    {
        public long ResourceTypeID { get; set; }
        public long CompanyID { get; set; }

        public enum TypeEnum
        {
            Bed=1,
            ChaiseLongue=2,
            Shadow=3,
            Tent=4
        }

        public TypeEnum Type { get; set; }

        public int? Capacity { get; set; }
        public long? ProductID { get; set; }
        public long StoreID { get; set; }


        /// <summary>
        /// Set by Get; while it is null, reading Images throws internally, logs the error and
        /// returns null.
        /// </summary>
        internal Manager manager { get; set; }

        public List<string> Images
        {
            get
            {
                try
                {
                    // Looks the store up again on every read and keeps the paths of images whose
                    // ResourceTypeID matches this type.
                    return manager.GetStore(StoreID).ResourcesTypeImage.Where(x => x.ResourceTypeID == this.ResourceTypeID).Select(x => x.ImagePath).ToList();
                }
                catch (Exception ex)
                {
                    Log.WriteLine(TraceLevel.Error, ex.Message, "ResourceType->Images->get");
                    return null;
                }
            }
        }

        public List<ResourcePeriod> ResourcesPeriod { get; private set; }
        public string Name { get; set; }
        public String Description { get; set; }

        /// <summary>
        /// Produces fresh ResourcePeriod objects on each call, one per link row whose
        /// ResourceTypeID matches. Each takes its name and times from the period and its Price from
        /// the link row.
        /// </summary>
        private static List<ResourcePeriod> GetPeriods(StoreObject store, long resourceTypeID)
        {
            return
                (from p in store.ResourcesPeriod
                join pp in store.StoreResourcesType
                on p.ResourcePeriodID equals pp.ResourcePeriodID

                where
                pp.ResourceTypeID == resourceTypeID

                select new ResourcePeriod()
                {
                    Description= p.Description,
                    Name= p.Name,
                    StartingTime= p.StartingTime,
                    EndingTime= p.EndingTime,
                    CompanyID= p.CompanyID,
                    ResourcePeriodID=p.ResourcePeriodID,
                    Price=pp.Price

                }).ToList();



        }


        public static List<ResourceType> Get(Manager manager, long storeID,IEnumerable<long> ids, ResourcePeriod selectedPeriod = null)
        {
            try
            {
                var store = manager.GetStore(storeID);
                var result = store.ResourcesType;
                var resultSelected = new List<ResourceType>();


                foreach (var r in result)
                {
                    r.manager = manager;
                    // Recomputed on every Get, which replaces the previous list and with it any
                    // Selected flags set earlier.
                    r.ResourcesPeriod = GetPeriods(store, r.ResourceTypeID);
                    if (selectedPeriod != null)
                    {
                        var period = r.ResourcesPeriod.FirstOrDefault(x => x.ResourcePeriodID == selectedPeriod.ResourcePeriodID);
                        if (period != null)
                        {
                            period.Selected = true;
                            resultSelected.Add(r);
                        }
                    }
                        
                }
                // With a selected period, types lacking it are left out; for example, if types 1
                // and 3 are linked to period 7 and type 2 is not, passing period 7 yields a
                // two-element list.
                if (selectedPeriod != null)
                    return resultSelected;

                return result;
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message, "ResourceType->Get");
                return null;
            }
        }

        public List<ResourceExtra> ExtraAllowed
        {
            get
            {
                return ResourceExtra.Get(manager, this.StoreID, this.ResourceTypeID);
            }
        }
    }
}
