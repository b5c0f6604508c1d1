/*
 * Identifies a table by section id and number; equality and hashing use only these two ids, so a
 * loaded or missing Section never changes comparisons.
 */
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A table of a section. Two accounts are equal when they name the same table.
    /// </summary>
    public class Account
    {
        public int TableNo { get; set; }
        public int DomainSectionId { get; set; }

        [FKProperty(PropertyName = "DomainSectionId")]
        [JsonIgnore]
        public DomainSection Section { get; set; }

        [JsonIgnore]
        public string Description
        {
            // When Section is null the text is just the number, for example table 5 gives "5";
            // Trim drops the leading space.
            get { return $"{Section?.Name} {TableNo}".Trim(); }
        }

        public override bool Equals(object obj)
        {
            var account = obj as Account;
            return account != null && account.DomainSectionId == DomainSectionId && account.TableNo == TableNo;
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 before the XOR keeps section 1 table 2 (399) apart from section 2
            // table 1 (795).
            return DomainSectionId * 397 ^ TableNo;
        }
    }
}
