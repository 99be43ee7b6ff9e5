/*
 * Tracks progress through a menu's levels: the menu, the current level, the total level count and
 * the products allowed next; it counts as complete once the current level equals Levels.
 */
namespace RestaurantApp
{
    using System;
    using System.Collections.Generic;
    using RestaurantApp.Model;

    class CurrentMenu
    {
        public Guid ItemId { get; set; }
        public int CurrentLevelMenu { get; set; }
        public SectionProductMenu Menu { get; set; }
        public List<SectionProductObject> NextProductsAllow { get; set; }
        public int Levels { get; set; }

        public CurrentMenu()
        {
            NextProductsAllow = new List<SectionProductObject>();
        }

        public bool IsComplete() => Levels == CurrentLevelMenu;
    }
}
