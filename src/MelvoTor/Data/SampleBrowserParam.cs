/*
 * Holds the sample browser's single-type and picture settings and saves them through .NET binary
 * serialization. GetObjectData writes a version number along with the values. The protected
 * constructor reads back only the fields that the stored version carries, so older streams still
 * load. Save serializes the whole object to a stream and rethrows any serialization failure as a
 * BSTierException.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

using Topos.ToposExceptions;

using Sherpa.SherpaBSTier;

namespace MelvoTor.Data
{
    /// <summary>
    /// Serializable parameters of the sample browser.
    /// </summary>    
    [Serializable]
    public class SampleBrowserParam : BrowserSelectBaseParam, ISerializable
    {        
        #region Public Types
        public enum SingleTypeEnum
        {
            NotDefined = 0,
            SingleAsSample = 1,
            SingleAsRepeat = 2
        }

        #endregion Public Types
         
        #region Fields
        bool mIncludePictures = false;
        /// <summary>
        /// Version stamped by GetObjectData. The deserialization constructor never changes it, so
        /// an object loaded from an older stream is saved back as version 5.
        /// </summary>
        int mVersion = 5;
        SingleTypeEnum mSingleType = SingleTypeEnum.SingleAsSample;
        #endregion Fields
        #region Constructors
        public SampleBrowserParam()
        {
        }
        #endregion Constructors

        protected SampleBrowserParam(SerializationInfo info, StreamingContext ctxt)
            : base(info, ctxt)
        {
            //Get the values from info and assign them to the appropriate properties
            int version = (int)info.GetValue("SampleBrowserVersion", typeof(int));
            // Example: a version 2 stream has its two running-average values read and thrown away,
            // then SingleType is read. It has no base params or IncludePictures, so
            // mIncludePictures stays false. A version 1 stream also keeps the SingleAsSample
            // default.
            if (version <= 2)
            {
                info.GetBoolean("RunningAvgEnable");
                info.GetInt32("RunningAvgSplCnt");
            }

            if (version > 1)
                mSingleType = (SingleTypeEnum)info.GetInt32("SingleType");

            // Base params are read here only from version 4 on, matching the SaveBaseParams call
            // in GetObjectData.
            if (version >= 4)
                base.ReadBaseParams(info);

            if (version >= 5)
                mIncludePictures = info.GetBoolean("IncludePictures");
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            base.GetObjectData(info, ctxt);
            info.AddValue("SampleBrowserVersion", mVersion);
            info.AddValue("SingleType", mSingleType);
            base.SaveBaseParams(info);
            info.AddValue("IncludePictures", mIncludePictures);
        }
      /// <summary>
      /// Returns true, while this class reads and writes its base params itself, in the constructor
      /// above and in GetObjectData.
      /// </summary>
      protected override bool SkipReadSaveBaseParams()
        {
            return true;
        }
        #region Public Properties

        public SingleTypeEnum SingleType { get { return mSingleType; } set { mSingleType = value; } }
        public bool IncludePictures { get { return mIncludePictures; } set { mIncludePictures = value; } }
        #endregion Public Properties
        
        #region Public Methods
        public override void Save(Stream stream)
        {
            try
            {
                BinaryFormatter bFormatter = new BinaryFormatter();
                bFormatter.Serialize(stream, this);
            }
            catch (SerializationException se)
            {
                throw new BSTierException("Failed Saving Session Query params", se);
            }
            catch (System.Reflection.TargetInvocationException te)
            {
                throw new BSTierException("Failed Saving Session Query params", te);
            }
            catch (SystemException se)
            {
                // Any other SystemException, such as an IOException from the stream, is wrapped
                // the same way.
                throw new BSTierException("Failed Saving Session Query Params", se);
            }
        }
        #endregion Public Methods
    }
    // public class SampleBrowserParam
}
