/*
 * Captures a block reference's effective name and its non-empty attribute values, plus at most one
 * dynamic property whose name ends in MODELE, into a string-keyed dictionary. The constructors
 * either take an open reference or open one by id inside a short transaction, and every route goes
 * through SetProperties. The comparer treats two captures as equal when their names match,
 * ignoring case, and their pairs match in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;

namespace CADnormLegende
{
    public class BlockAttribute
    {
        private string _name;

        public string Name => _name;

        private Dictionary<string, string> _atts;

        public Dictionary<string, string> Attributes => _atts;

        public string this[string key]
        {
            // The key is upper-cased before lookup, so "cn_design" finds CN_DESIGN; a key that is
            // not present throws KeyNotFoundException.
            get { return _atts[key.ToUpper()]; }
        }

        public BlockAttribute(BlockReference br)
        {
            SetProperties(br, false);
        }

        /// <summary>
        /// When cn is true only the CN_DESIGN attribute is kept; otherwise every non-empty
        /// attribute is copied.
        /// </summary>
        public BlockAttribute(BlockReference br, bool cn)
        {
            SetProperties(br, cn);
        }

        public BlockAttribute(ObjectId id)
        {
            // The transaction is never committed; it only scopes the read of the reference and is
            // disposed at the end of the block.
            using (Transaction ltr = AcadApp.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
            {
                BlockReference br = id.GetObject<BlockReference>();
                SetProperties(br, false);
            }
        }

        public BlockAttribute(ObjectId id, bool cn)
        {
            using (Transaction ltr = AcadApp.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
            {
                BlockReference br = id.GetObject<BlockReference>();
                SetProperties(br, cn);
            }
        }

        public override string ToString()
        {
            if (_atts != null &&_atts.Count>0)
            {
                // Aggregate has no seed and would throw on an empty sequence, which the count
                // check avoids; two pairs give, for example, "Door: Modèle=A; CN_DESIGN=Porte".
                string res = _atts.Select(a => $"{a.Key}={a.Value}").Aggregate((a, b) => $"{a}; {b}");
                return $"{_name}: {res}";
            }
            else
            {
                return _name;
            }
        }

        private void SetProperties(BlockReference br, bool cn)
        {
            // With a null reference both fields stay null, so Name and Attributes return null.
            if (br == null)
            {
                return;
            }
            _name = br.GetEffectiveName();
            _atts = new Dictionary<string, string>();
            // collect dynamic properties Modele value
            if (br.IsDynamicBlock)
            {
                foreach (DynamicBlockReferenceProperty dbrp in br.DynamicBlockReferencePropertyCollection)
                {
                    // The suffix test ignores case, so "TypeModele" qualifies; the loop stops at
                    // the first match.
                    if (dbrp.PropertyTypeCode == 5 && dbrp.PropertyName.ToUpper().EndsWith("MODELE") && dbrp.Value!=null)
                    {
                        _atts.Add("Modèle", dbrp.Value.ToString());
                        break;
                    }
                }
            }
            // Empty attribute values are dropped; of two attributes sharing a tag, the first is
            // kept.
            var atts = br.AttributeCollection
                .GetObjects()
                .Where(att => !String.IsNullOrEmpty(att.TextString))
                .GroupBy(att => att.Tag)
                .ToDictionary(g => g.Key, g => g.First().TextString);

            if (cn)
            {
                if (atts.ContainsKey("CN_DESIGN"))
                {
                    _atts.Add("CN_DESIGN", atts["CN_DESIGN"]);
                }
            }
            else
            {
                foreach (KeyValuePair<string, string> k in atts)
                {
                    _atts.Add(k.Key, k.Value);
                }
            }
        }
    }

    public class BlockAttributeEqualityComparer : IEqualityComparer<BlockAttribute>
    {
        public bool Equals(BlockAttribute x, BlockAttribute y)
        {
            // Pairs are compared in enumeration order with ordinal string equality, so the same
            // pairs in another order, or values differing only in case, make two captures unequal.
            return x.Name.Equals(y.Name, StringComparison.CurrentCultureIgnoreCase) &&
                x.Attributes.SequenceEqual(y.Attributes);
        }

        public int GetHashCode(BlockAttribute obj)
        {
            // base refers to the comparer object itself, so every instance gets the same code and
            // hashed collections decide equality through Equals alone.
            return base.GetHashCode();
        }
    }
}
