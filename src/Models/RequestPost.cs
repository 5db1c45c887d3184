namespace Selvaren.Models
{
    /// <summary>
    /// Request model for Selvaren API POST requests
    /// </summary>
    public class RequestPost
    {
        public string Version { get; set; }
        public string Uuid { get; set; }
        /// <summary>
        /// Dates, age and weight stay raw strings; nothing here parses them.
        /// </summary>
        public string RequestDate { get; set; }
        public string NameOfAnimal { get; set; }
        public string NameOfOwner { get; set; }
        /// <summary>
        /// This is null unless it is set; no empty list is created.
        /// </summary>
        public System.Collections.Generic.List<string> ResearchRequest { get; set; }
        public string BirthDate { get; set; }
        public string Gender { get; set; }
        public string Age { get; set; }

        /// <summary>
        /// Weight of the animal
        /// </summary>
        public string Weight { get; set; }

        /// <summary>
        /// Order status
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Internal order ID
        /// </summary>
        public long UritId { get; set; }

        /// <summary>
        /// HL7 message
        /// </summary>
        public string Hl7Message { get; set; }
    }
}
