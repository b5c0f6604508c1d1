/*
 * Pairs a search key with an untyped result sequence; holds no logic.
 */
using ERP.Model.Framework;
using System.Collections;
using System.Collections.Generic;

namespace ERP.Service.Framework
{
    public class SearchKeyValue
    {
        public string Key { get; set; }
        public IEnumerable Result { get; set; }
    }
}
