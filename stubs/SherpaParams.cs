// Stand-in for the host's (the Sherpa session client's) query parameter types, which cannot be had
// here: the browser parameters with their chosen sample IDs, the element choice and order, and the
// column filter list, all saved with the add-in's parameters.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Sherpa.BSTierInterface;

namespace Sherpa.SherpaBSTier
{
    [Serializable]
    public class BrowserParam : ISetupParams
    {
        private ArrayList mSampleIDs = new ArrayList();

        /// <summary>The key values of the samples chosen in the browser, in grid order.</summary>
        public ArrayList SampleIDs
        {
            get { return mSampleIDs; }
        }

        protected void SetSampleIDs(ArrayList sampleIDs)
        {
            mSampleIDs = sampleIDs ?? new ArrayList();
        }
    }

    /// <summary>
    /// Browser parameters with the element choice and order. The base parameters (sample IDs,
    /// element choice and order) are saved and read here unless a derived class reads and saves
    /// them itself (SkipReadSaveBaseParams).
    /// </summary>
    [Serializable]
    public abstract class BrowserSelectBaseParam : BrowserParam, ISerializable
    {
        private ElementSelect mElemSelect = new ElementSelect();
        private ElementOrder mElemOrder = new ElementOrder();

        protected BrowserSelectBaseParam()
        {
        }

        protected BrowserSelectBaseParam(SerializationInfo info, StreamingContext ctxt)
        {
            if (!SkipReadSaveBaseParams())
                ReadBaseParams(info);
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            if (!SkipReadSaveBaseParams())
                SaveBaseParams(info);
        }

        protected void ReadBaseParams(SerializationInfo info)
        {
            SetSampleIDs((ArrayList)info.GetValue("BaseSampleIDs", typeof(ArrayList)));
            mElemSelect = (ElementSelect)info.GetValue("BaseElementSelect", typeof(ElementSelect));
            mElemOrder = (ElementOrder)info.GetValue("BaseElementOrder", typeof(ElementOrder));
        }

        protected void SaveBaseParams(SerializationInfo info)
        {
            info.AddValue("BaseSampleIDs", SampleIDs);
            info.AddValue("BaseElementSelect", mElemSelect);
            info.AddValue("BaseElementOrder", mElemOrder);
        }

        protected virtual bool SkipReadSaveBaseParams()
        {
            return false;
        }

        public abstract void Save(Stream stream);

        public ElementSelect GetElemSelect
        {
            get { return mElemSelect; }
        }

        public ElementOrder GetElemOrder
        {
            get { return mElemOrder; }
        }
    }

    /// <summary>
    /// The elements met while browsing and the subset the user chose. The host's element dialog is
    /// not rebuilt: SelectElements is the plain way to choose a subset.
    /// </summary>
    [Serializable]
    public class ElementSelect
    {
        private ArrayList mElements = new ArrayList();
        private ArrayList mSelected = new ArrayList();

        public bool IsApplySubsetElements { get; set; }

        /// <summary>Records an element met while browsing; each name is kept once.</summary>
        public void AddElement(string name)
        {
            if (name != null && !mElements.Contains(name))
                mElements.Add(name);
        }

        /// <summary>Chooses the subset of elements to load and applies it.</summary>
        public void SelectElements(params string[] names)
        {
            mSelected = new ArrayList(names);
            IsApplySubsetElements = true;
        }

        public ArrayList GetSelectedElements()
        {
            return new ArrayList(mSelected);
        }

        /// <summary>Forgets the elements met that are not in the chosen subset.</summary>
        public void ClearUnSelectedElements()
        {
            for (int i = mElements.Count - 1; i >= 0; i--)
                if (!mSelected.Contains(mElements[i]))
                    mElements.RemoveAt(i);
        }
    }

    /// <summary>The order in which elements are shown. SetOrder is the plain way to choose it.</summary>
    [Serializable]
    public class ElementOrder
    {
        private ArrayList mOrder = new ArrayList();

        public bool IsApplyElemOrder { get; set; }

        public void SetOrder(params string[] names)
        {
            mOrder = new ArrayList(names);
            IsApplyElemOrder = true;
        }

        /// <summary>The ordered elements, less those outside the chosen subset when one applies.</summary>
        public ArrayList GetElemOrderToApply(ElementSelect elemSelect)
        {
            ArrayList order = new ArrayList();
            ArrayList subset = elemSelect != null && elemSelect.IsApplySubsetElements ? elemSelect.GetSelectedElements() : null;
            foreach (string name in mOrder)
                if (subset == null || subset.Contains(name))
                    order.Add(name);
            return order;
        }
    }

    /// <summary>Column filters, built into a DataView row filter such as "Type = 'Average' Or Type = 'Statistics'".</summary>
    [Serializable]
    public class ColFilterList
    {
        [Serializable]
        private class ColFilter
        {
            public string Column;
            public string Logical;
            public string Operator;
            public string Value;
        }

        private readonly ArrayList mFilters = new ArrayList();

        public ColFilterList()
        {
        }

        public int Count
        {
            get { return mFilters.Count; }
        }

        /// <summary>Adds a condition; logical ("And" or "Or") joins it to the conditions before it.</summary>
        public void AddFilter(string column, string logical, string op, string value)
        {
            mFilters.Add(new ColFilter { Column = column, Logical = logical, Operator = op, Value = value });
        }

        public void DeleteFilter(string column)
        {
            for (int i = mFilters.Count - 1; i >= 0; i--)
                if (((ColFilter)mFilters[i]).Column == column)
                    mFilters.RemoveAt(i);
        }

        /// <summary>The filtered column names, each once, or null when there is no filter.</summary>
        public string[] FilterColNames()
        {
            ArrayList names = new ArrayList();
            foreach (ColFilter filter in mFilters)
                if (!names.Contains(filter.Column))
                    names.Add(filter.Column);
            return names.Count == 0 ? null : (string[])names.ToArray(typeof(string));
        }

        public string BuildDataViewFilters()
        {
            StringBuilder filter = new StringBuilder();
            foreach (ColFilter f in mFilters)
            {
                if (filter.Length > 0)
                    filter.Append(' ').Append(f.Logical).Append(' ');
                filter.Append(f.Column).Append(' ').Append(f.Operator).Append(' ').Append(f.Value);
            }
            return filter.ToString();
        }
    }
}
