namespace RENRITIA.Library.Domain
{
    public class Package {

        /// <summary>
        /// Identifier
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Unique Name
        /// </summary>
        public string Name { get; set; }    

        /// <summary>
        /// The name is used as the display text and may be null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
