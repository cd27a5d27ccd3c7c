using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;

using Topos.TPDataTier;

namespace LocalTPDataTier
{
    /// <summary>
    /// Summary description for MakeDataTbl.
    /// </summary>
    public class MakeDataTbl
    {
        /// <summary>
        /// Fills a DataTable one record at a time. Sequential mode hands out fields in the order
        /// they were added; random-access mode looks them up by column name.
        /// </summary>
        private System.Data.DataTable mDataTbl;
        private System.Data.DataRow mNewRow;

        private bool mRandomAccess;     // Allow inserting columns and returning column ordinals within one record
        private ArrayList mDbFields;    // The fields in this database record
        private Hashtable mRADbFields; // A hashtable for random access of fields.
        private int mDBFieldCnt;        // Field count started at zero when NewRecord is called.
        private bool mDirty;            // Set to true when any data is added.
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="dataTbl"></param>
        public MakeDataTbl(System.Data.DataTable dataTbl)
        {
            mDataTbl = dataTbl;
            mDbFields = new ArrayList();
            mRandomAccess = false;
        }
        /// <summary>
        /// An alternate constructor to allow one to access the fields
        /// of the record by field name and use the GetField function and
        /// the returned DBField class to set the data of specific columns
        /// regardless of the order of columns in the table.
        /// 
        /// Insert the columns using the InsertCol function.
        /// </summary>
        /// <param name="dataTbl"></param>
        /// <param name="randomAccess"></param>
        public MakeDataTbl(System.Data.DataTable dataTbl, bool randomAccess)
        {
            mDataTbl = dataTbl;
            mRandomAccess = randomAccess;
            // Only one of the two collections exists, chosen by the mode, and every member that
            // reads them branches on mRandomAccess or checks for null.
            if (!mRandomAccess)
                mDbFields = new ArrayList();
            else 
                mRADbFields = new Hashtable();
        }
        public int FieldCnt { get { return mDBFieldCnt; } }
        public bool Dirty { get { return mDirty; } }
        public DataRow NewRow { get { return mNewRow; } }
        public string GetTableName { get {  if (mDataTbl != null) return mDataTbl.TableName;return null; } }
        public int TotalFieldCnt { get { if (!mRandomAccess) return mDbFields.Count; return mRADbFields.Count; } }
        public DataRow GetRow { get { return mNewRow; } }
        private void AddField(DBField field)
        {
            if (!mRandomAccess)
                mDbFields.Add(field);
            else
                mRADbFields.Add(field.GetFieldName, field);
        }
        /// <summary>
        /// Returns the DBField class you use to add data to the database in the proper column
        /// of the current record. You must have specified random access.
        /// 
        /// INPUT:
        /// fieldName - The name of the field whose DBField class you wish to return. If this
        /// value is null, then the next DBFieldClass is returned in the list of DBFields added
        /// previously.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public DBField GetField(string fieldName)
        {
            if (!mRandomAccess)
            {
                // In sequential mode fieldName is ignored, and each call hands out the next field
                // in the order the fields were added. With three fields, the fourth call after
                // NewRecord throws.
                if (mDBFieldCnt < mDbFields.Count)
                {
                    DBField dbField = (DBField)mDbFields[mDBFieldCnt];
                    mDBFieldCnt++;
                    return dbField;
                }
                else
                    throw new DataTierException("Tried to add a data point past the number of columns supported");
            }
            // The Hashtable indexer throws on a null key, so the positional AddData overloads,
            // which pass null, work only in sequential mode. An unknown name returns null here
            // rather than throwing.
            object temp = mRADbFields[fieldName];
            if ( temp != null ) 
                return (DBField)temp;
            return null;
            
        }
        /// <summary>
        /// Is there a field in the database record with the specified name. ?
        /// </summary>
        /// <param name="fieldName">The name of the field to search for</param>
        /// <returns>True if found, else false.</returns>
        public bool FindField(String fieldName)
        {
            bool found = false;
            // Always false in sequential mode, even when the column exists in the table.
            if (mRandomAccess)
            {
                object temp = mRADbFields[fieldName];
                if ( temp != null ) 
                    found = true;
            }
            return found;
        }
        /// <summary>
        /// Add a column to the table.
        /// </summary>
        /// <param name="colName"></param>
        /// <param name="type"></param>
        /// <param name="allowNull"></param>
        public void InsertCol(string colName, string type, bool allowNull)
        {
            if (colName == null)
                throw new DataTierException("Can not add a column with a null column name");
            // This only adds the column and creates no DBField, so GetField and FindField will not
            // see it until AddCol or FindAddCol registers it. An existing column of that name is
            // left as it is, whatever its type.
            if (!mDataTbl.Columns.Contains(colName))
            {
                DataColumn column = new DataColumn();
                // type must be a full type name such as "System.String".
                column.DataType = System.Type.GetType(type);
                column.AllowDBNull = allowNull;
                if (allowNull)
                    column.DefaultValue = null;
                column.ColumnName = colName;
                mDataTbl.Columns.Add(column);
            }
        }
        /// <summary>
        /// Used when you don't know exactly what columns are in the data base. You can loop 
        /// through the columns and add them with this call then call GetField with null and
        /// add the data in the order found in the table.
        /// 
        /// INPUT:
        /// colName - Name of the column
        /// type - data type expressed as a string. For example "System.String"
        /// </summary>
        /// <param name="colName"></param>
        /// <param name="type"></param>
        /// <param name="allowNull"></param>
        public void AddCol(string colName, string type, bool allowNull)
        {
            DBField field = null;
            if (colName == null)
                throw new DataTierException("Can not add a column with a null column name");
            if (!mDataTbl.Columns.Contains(colName))
            {
                DataColumn column = new DataColumn();
                column.DataType = System.Type.GetType(type);
                column.AllowDBNull = allowNull;
                if (allowNull)
                    column.DefaultValue = null;
                column.ColumnName = colName;
                mDataTbl.Columns.Add(column);
            }
            object temp = null;
            // A name already registered in random-access mode returns here, which keeps
            // Hashtable.Add in AddField from throwing on a duplicate key.
            if (mRandomAccess && mRADbFields != null)
                temp = mRADbFields[colName];
            if (temp != null) 
                return;
			
            // Columns must not be removed or reordered after this point, because DBField keeps
            // this ordinal and AddData writes by it.
            int ordinal = mDataTbl.Columns.IndexOf(colName);
            field = new DBField(ordinal, colName);
            // In sequential mode every call adds a slot even when the column already existed.
            // Adding the same name twice therefore makes two consecutive slots that write one
            // column.
            this.AddField(field);
        }
		

        /// <summary>
        /// This function both finds a column to determine the new database's
        /// data field. If the data field is not already there, this function will
        /// add the column for you.
        /// 
        /// You can ADD COLS and FIND fields.
        /// </summary>
        /// <param name="colName"></param>
        /// <param name="type"></param>
        /// <param name="allowNull"></param>
        /// <returns></returns>
        public DBField FindAddCol(string colName, string type, bool allowNull)
        {
            object temp = null;
            DBField field = null;
            if (colName == null)
                throw new DataTierException("Can not add a column with a null column name");
            // Only random-access instances have the Hashtable that FindAddCol searches and fills.
            if (!mRandomAccess || mRADbFields == null)
                throw new DataTierException("To return a DBField specify RandomAccess in the MakeDataTable constructor");
            temp = mRADbFields[colName];
            if (temp == null)
            {
                // Lookup tries the raw name first, then a normalized one: trimmed, with inner
                // spaces turned to underscores. So " Sample ID " finds or creates the column
                // "Sample_ID". The DBField is stored under the normalized name, so a later raw
                // lookup misses once and then hits on the second try.
                colName = colName.Trim().Replace(" ", "_");
                temp = mRADbFields[colName];

                if (temp == null)
                    if (!mDataTbl.Columns.Contains(colName))
                    {
                        DataColumn column = new DataColumn();
                        column.DataType = System.Type.GetType(type);
                        column.AllowDBNull = allowNull;
                        if (allowNull)
                            column.DefaultValue = null;
                        column.ColumnName = colName;
                        mDataTbl.Columns.Add(column);
                    }
            }
            if (temp != null) 
                field = temp as DBField;
            else 
            {
                int ordinal = mDataTbl.Columns.IndexOf(colName);
                field = new DBField(ordinal, colName);
                this.AddField(field);
            }
            return field;
        }
		
        public void NewRecord()
        {
            // Resetting the counter makes positional AddData start again at the first added field.
            // The row is created detached and reaches the table only through NewRecordEnd. mNewRow
            // is null until the first call, so AddData needs NewRecord first.
            mDBFieldCnt = 0;
            mNewRow = mDataTbl.NewRow();
			mDirty = false;
        }
        public void NewRecordEnd()
        {
            // A row with no data written is dropped rather than added, so empty records never
            // reach the table. After an add, mNewRow still refers to the added row, so NewRow and
            // GetRow return it until the next NewRecord. Adding that same row again would throw
            // because it already belongs to the table.
            if (mNewRow != null && mDirty) 
            {
                mDataTbl.Rows.Add(mNewRow);
            }
            else 
                    mNewRow = null;
        }

        /// <param name="data"></param>
        public void AddData(string data)
        {
            DBField field = GetField(null);
            if (field != null)
            {
                int ordinal = field.GetOrdinal;
                // DataRow converts the value to the column's type, and a value that cannot be
                // converted makes the indexer throw.
                mNewRow[ordinal] = data;
                mDirty = true;
            }
            else
                throw new DataTierException("Tried to add a data point past the number of columns supported");
        }
        /// <summary>
        /// Use this function to add data when you are using the MakeDataTable
        /// constructor that randomizes and using this function to determine which
        /// data point belongs in which column.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="data"></param>
        public void AddData(string fieldName, string data)
        {
            DBField field = GetField(fieldName);
            if (field != null)
            {
                int ordinal = field.GetOrdinal;
                mNewRow[ordinal] = data; 
                mDirty = true;
            }
            else
                throw new DataTierException(string.Format("Field name does not exist. Field Name - '{0}'", fieldName));
        }
        /// <summary>
        /// Use this function to add data when you are using the MakeDataTable
        /// constructor that randomizes and using this function to determine which
        /// data point belongs in which column. This way you can specify a column
        /// but if the column is not in the data table, it will not be added.
        /// </summary>
        /// <param name="dbField"></param>
        /// <param name="data"></param>
        public void AddData(DBField dbField, string data)
        {
            if (dbField != null)
            {
                int ordinal = dbField.GetOrdinal;
                mNewRow[ordinal] = data;
                mDirty = true;
            }
            else
                throw new DataTierException("Field name does not exist.");
        }
        

        public void AddData(double data)
        {
            DBField field = GetField(null);
            if (field != null)
            {
                int ordinal = field.GetOrdinal;
                mNewRow[ordinal] = data;
                mDirty = true;
            }
            else
                throw new DataTierException("Tried to add a data point past the number of columns supported");
        }
        public void AddData(string fieldName, double data)
        {
            DBField field = GetField(fieldName);
            if (field != null)
            {
                int ordinal = field.GetOrdinal;
                mNewRow[ordinal] = data; mDirty = true;
            }
            else
                throw new DataTierException(string.Format("Field name does not exist. Field Name - '{0}'", fieldName));
        }
        public void AddData(DBField dbField, double data)
        {
            if (dbField != null)
            {
                int ordinal = dbField.GetOrdinal;
                mNewRow[ordinal] = data;
                mDirty = true;
            }
            else
                throw new DataTierException("Field name does not exist.");
        }

        public void AddData(object data)
        {
            DBField field = GetField(null);
            if (field != null)
            {
                int ordinal = field.GetOrdinal;
                mNewRow[ordinal] = data;
                mDirty = true;
            }
            else
                throw new DataTierException("Tried to add a data point past the number of columns supported");
        }
        public void AddData(string fieldName, object data)
        {
            DBField field = GetField(fieldName);
            if (field != null)
            {
                int ordinal = field.GetOrdinal;
                mNewRow[ordinal] = data;
                mDirty = true;
            }
            else
                throw new DataTierException(string.Format("Field name does not exist. Field Name - '{0}'", fieldName));
        }
        public void AddData(DBField dbField, object data)
        {
            if (dbField != null)
            {
                int ordinal = dbField.GetOrdinal;
                mNewRow[ordinal] = data;
                mDirty = true;
            }
            else
                throw new DataTierException("Field name does not exist.");
        }

        public void SkipCol()
        {
            // mDbFields is null in random-access mode, so this does nothing there. Past the last
            // field it also does nothing instead of throwing.
            if (mDbFields != null && mDBFieldCnt < mDbFields.Count)
                mDBFieldCnt++;
        }
    }
    /// <summary>
    /// A class that helps you find the column to fill in.
    /// </summary>
    public class DBField
    {
        private string mTableName; // Only used for joined tables to build an OrderBy clause
        private int mOrdinal; // The column number
        private string mFieldName;    // The column (field) name

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ordinal">Column number</param>
        /// <param name="fieldName">Column name</param>
        public DBField(int ordinal, string fieldName)
        {
            mTableName = null;
            mOrdinal = ordinal;
            mFieldName = fieldName;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="tableName">NAme of source table for this field</param>
        /// <param name="ordinal">Column number</param>
        /// <param name="fieldName">Column name</param>
        public DBField(string tableName, int ordinal, string fieldName)
        {
            mTableName = tableName;
            mOrdinal = ordinal;
            mFieldName = fieldName;
        }
        /// <summary>
        /// Returns the table name. If the table name i snull, it is not
        /// used.
        /// </summary>
        public string TableName { get { return mTableName; } }
        /// <summary>
        /// Gets the column number
        /// </summary>
        public int GetOrdinal { get { return mOrdinal; } }
        /// <summary>
        /// Gets the column name.
        /// </summary>
        public string GetFieldName { get { return mFieldName; } } 
    }
	
	
}
