// Stand-in for the maker's base library (Topos), which cannot be had here: the exceptions, the
// tab-delimited text file reader FileTxt, the file provider base, the connection test, the
// connection types and Utils.IsNumeric, with only the members the add-in calls.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Sherpa.DataTierInterface;

namespace Topos.ToposExceptions
{
    /// <summary>An error of the business tier (the BSTier classes).</summary>
    public class BSTierException : Exception
    {
        public BSTierException(string message) : base(message) { }
        public BSTierException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace Topos.TPDataTier
{
    /// <summary>An error of the data tier (the file readers).</summary>
    public class DataTierException : Exception
    {
        public DataTierException(string message) : base(message) { }
        public DataTierException(string message, Exception inner) : base(message, inner) { }
        /// <summary>The message carries the possible cause after the error itself.</summary>
        public DataTierException(string message, string cause, Exception inner)
            : base(message + Environment.NewLine + cause, inner) { }
    }

    public class DataTierEndOfFile : DataTierException
    {
        public DataTierEndOfFile(string message) : base(message) { }
    }

    public class DataTierEndOfLine : DataTierException
    {
        public DataTierEndOfLine(string message) : base(message) { }
    }

    /// <summary>
    /// Reads a text file line by line and splits the current line into tokens. GetLine returns
    /// each physical line ("" for a blank one) and null at the end, only then setting
    /// IsEndOfFile. GetToken hands out the tokens in turn (CurrentToken is then the 1-based
    /// position of the one handed out) and returns null past the last, only then setting
    /// IsEndOfLine.
    /// </summary>
    public class FileTxt
    {
        private StreamReader mReader;
        private string mLine;
        private string[] mTokens;
        private int mTokenPos;
        private int mLineNum;
        private bool mIsEndOfFile;
        private bool mIsEndOfLine;
        private bool mRestrictConnectionErrorMsg;

        protected FileTxt(string connection)
        {
            Connection = connection;
        }

        /// <summary>The path of the file.</summary>
        protected string Connection { get; set; }

        /// <summary>When set, error messages do not name the file.</summary>
        public bool RestrictConnectionErrorMsg
        {
            set { mRestrictConnectionErrorMsg = value; }
        }

        protected void Open()
        {
            Close();
            mLine = null;
            mTokens = null;
            mTokenPos = 0;
            mLineNum = 0;
            mIsEndOfFile = false;
            mIsEndOfLine = false;
            try
            {
                mReader = new StreamReader(Connection);
            }
            catch (Exception e)
            {
                throw new DataTierException(mRestrictConnectionErrorMsg ? "Failed opening the file"
                    : "Failed opening the file - " + Connection, e);
            }
        }

        protected void Close()
        {
            if (mReader != null)
            {
                mReader.Close();
                mReader = null;
            }
        }

        protected string GetLine()
        {
            mLine = mReader == null ? null : mReader.ReadLine();
            mTokens = null;
            mTokenPos = 0;
            if (mLine == null)
                mIsEndOfFile = true;
            else
                mLineNum++;
            return mLine;
        }

        protected void Tokenize(string regex)
        {
            mTokens = mLine == null ? new string[0] : Regex.Split(mLine, regex);
            mTokenPos = 0;
            mIsEndOfLine = false;
        }

        protected string GetToken()
        {
            if (mTokens == null || mTokenPos >= mTokens.Length)
            {
                mIsEndOfLine = true;
                return null;
            }
            return mTokens[mTokenPos++];
        }

        /// <summary>The token at the 0-based index, or null when there is none.</summary>
        protected string GetToken(int index)
        {
            if (mTokens == null || index < 0 || index >= mTokens.Length)
                return null;
            return mTokens[index];
        }

        protected void SkipToken(int count)
        {
            for (int i = 0; i < count; i++)
                GetToken();
        }

        protected bool IsEndOfFile { get { return mIsEndOfFile; } }
        protected bool IsEndOfLine { get { return mIsEndOfLine; } }
        protected int CurrentToken { get { return mTokenPos; } }
        protected int TokenCnt { get { return mTokens == null ? 0 : mTokens.Length; } }
        protected string[] Tokens { get { return mTokens; } }
        protected int LineNum { get { return mLineNum; } }
    }

    public abstract class Provider
    {
    }

    /// <summary>A provider of file readers; the host sets its Connection (a folder) on connecting.</summary>
    public class ProviderFileTxt : Provider
    {
        public ProviderFileTxt() { }

        public string Connection { get; set; }

        /// <summary>True when connection details must be kept out of error messages; the host has
        /// no such setting here.</summary>
        public bool IsCriticalEncryption { get; }
    }

    /// <summary>Tests that the connection names an existing folder or file.</summary>
    public class GenPurposeTxtFile : IGenPurpose
    {
        private readonly string mConnection;
        private bool mRestrictConnectionErrorMsg;

        public GenPurposeTxtFile(string connection)
        {
            mConnection = connection;
        }

        public bool RestrictConnectionErrorMsg
        {
            set { mRestrictConnectionErrorMsg = value; }
        }

        public void TestConnection()
        {
            if (!Directory.Exists(mConnection) && !File.Exists(mConnection))
                throw new DataTierException(mRestrictConnectionErrorMsg ? "Connection failed: the folder does not exist"
                    : "Connection failed: the folder does not exist - " + mConnection);
        }
    }
}

namespace Topos.TPDBConnection
{
    public abstract class DBConnection
    {
    }

    /// <summary>A connection to result files: their folder and extension (no dot, e.g. "xml").</summary>
    public class DBConFile : DBConnection
    {
        public string Path { get; set; }
        public string FileExtension { get; set; }
    }
}

namespace Topos.DatabaseTypes
{
    public enum ProviderType
    {
        Plugin
    }
}

namespace Topos.Utility
{
    public static class Utils
    {
        /// <summary>True when the text is a number in the current culture.</summary>
        public static bool IsNumeric(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
        }
    }
}
