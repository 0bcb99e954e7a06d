using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Contracts.Entities
{
    /// <summary>
    /// One mailbox address with an optional display name.
    /// </summary>
    public sealed class EmailMessageAddress
    {
        /// <summary>   
        /// Дисплейное имя получателя письма.
        /// </summary>
        ///
        /// <value> Имя. </value>
        [DataMember(EmitDefaultValue = false)]
        public string Name { get; set; }


        /// <summary>   
        /// Адрес получателя письма.
        /// </summary>
        ///
        /// <value> Адрес. </value>
        [DataMember(EmitDefaultValue = false)]
        public string Address { get; set; }

        public override string ToString()
        {
            return (string.IsNullOrEmpty(Name)) 
                ? Address 
                : $"\"{Name}\" <{Address}>";
        }
    }
}
