using Newtonsoft.Json;

namespace PRISAREN.Common.Configuration
{
    /// <summary>
    /// A foreign key on one property of a collection, named by its dotted property path.
    /// </summary>
    public class FkDefinition
    {
        [JsonIgnore]
        public string FkName
        {
            get
            {
                // Built once and cached; later changes to FkProperty or PropertyList do not change
                // the name. Example: PropertyList {a, b, c} and FkProperty "x" give "a.b.x", since
                // the last list entry is skipped and each earlier one is prepended, from the end backwards.
                if (_fkName == null)
                {
                    _fkName = this.FkProperty;

                    for (int i = this.PropertyList.Length - 2; i >= 0; i--)
                    {
                        _fkName = $"{this.PropertyList[i]}.{_fkName}";
                    }
                }
                return _fkName;
            }
        }

        [JsonIgnore]
        private string _fkName;

        public string[] PropertyList { get; set; }

        public string CollectionName { get; set; }

        public string FkProperty { get; set; }
    }
}
