using Logging;

namespace RestaurantApp.Model
{
    /// <summary>
    /// A section of the app. SectionParentID links sub-sections to their parent.
    /// </summary>
    public class Section : GenericObject
    {
        /// <summary>
        /// The values match the stored section IDs. Loyalty and Rating sit apart at 111 and 112, so
        /// do not renumber any of them.
        /// </summary>
        public enum SectionEnum
        {
            Login = 1,
            Home = 2,
            /// <summary>
            /// Marcas
            /// </summary>
            Brand = 3,
            /// <summary>
            /// Lojas
            /// </summary>
            Stores = 4,
            /// <summary>
            /// Produtos
            /// </summary>
            StoreProducts = 5,
            /// <summary>
            /// DayMenu
            /// </summary>
            StoreDayMenu = 6,
            /// <summary>
            /// Galeria
            /// </summary>
            StoreGalery = 7,
            /// <summary>
            /// Informações
            /// </summary>
            StoreInformations = 8,
            /// <summary>
            /// Notificações
            /// </summary>
            Notifications = 9,
            /// <summary>
            /// Empresa
            /// </summary>
            Company = 10,
            /// <summary>
            /// Empresa -> conceito
            /// </summary>
            CompanyConcept = 11,
            /// <summary>
            /// Empresa -> Contactos
            /// </summary>
            CompanyContact = 12,
            /// <summary>
            /// Loyalty
            /// </summary>
            Loyalty = 111,
            /// <summary>
            /// Rating
            /// </summary>
            Rating =112
        }

        /// <summary>
        /// Compared with the values of SectionEnum.
        /// </summary>
        public int SectionID { get; set; }
        public int? SectionParentID { get; set; }
        public int SectionTypeID { get; set; }
        public string DefaultName { get; set; }
        public string DefaultIcon { get; set; }
        public int DefaultPosition { get; set; }
    }
}
