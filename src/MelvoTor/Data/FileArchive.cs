/*
 * Copies monitored files into an archive folder, either as a new copy whose name can carry the
 * current date or by appending their text to the archive file created last.
 * UpdateMonitorFileParams must supply settings first: ArchiveFile and DeleteFile do nothing until
 * then, or when their own flag is off. Archive chooses between a new file and an append from the
 * configured rate and the time of the last new file. SaveNewFile records that name and time, and
 * AppendFile writes to it. Read and copy failures surface as BSTierException.
 */
using System;
using System.IO;
using Sherpa.BSTierInterface;
using Topos.ToposExceptions;

namespace MelvoTor.Data
{
	public class FileArchive
	{
		private string mLastCreatedFileName;
		private DateTime mLastCreatedDateTime;

		private MonitorFileParams mMonitorFileParams;

		public FileArchive ()
		{
			mLastCreatedFileName = null;
			// Placeholder only; this time is read just when a last file name has been recorded
			// with it.
			mLastCreatedDateTime = new DateTime(2010, 1, 1);
		}

		private void Archive(string fileToArchive)
		{
			DateTime newFileDue = DateTime.Now;
			if (mLastCreatedFileName == null)
			{
				SaveNewFile(fileToArchive);
			}
			else 
			{
				// Append never starts a new archive file: every file is appended to the last one.
				if (mMonitorFileParams.NewArchFilename_Rate == MonitorFileParams.NewArchFilenameRate.Append)
				{ AppendFile(fileToArchive); return; }				
				else if (mMonitorFileParams.NewArchFilename_Rate == MonitorFileParams.NewArchFilenameRate.PerHour)
				{ newFileDue = mLastCreatedDateTime.AddHours(1); }
				else if (mMonitorFileParams.NewArchFilename_Rate == MonitorFileParams.NewArchFilenameRate.PerDay)
				{ newFileDue = mLastCreatedDateTime.AddDays(1); }
				else if (mMonitorFileParams.NewArchFilename_Rate == MonitorFileParams.NewArchFilenameRate.PerWeek)
				{ newFileDue = mLastCreatedDateTime.AddDays(7); }
				else if (mMonitorFileParams.NewArchFilename_Rate == MonitorFileParams.NewArchFilenameRate.PerMonth)
				{ newFileDue = mLastCreatedDateTime.AddMonths(1); }
					
				// With PerHour and a last file created at 10:00, the due time is 11:00: archiving
				// at 11:05 starts a new file, while archiving at 10:30 appends.
				if (DateTime.Now.CompareTo(newFileDue) > 0)
				{ SaveNewFile(fileToArchive); return; }

				else 
				{ AppendFile(fileToArchive); return; }
			}			
		}

		private void SaveNewFile(string fileToArchive)
		{
			// Text kept for the error message if BuildArchFilename throws before a name exists.
			string destFile = "Build Destination file problem";
			try
			{	
				destFile = BuildArchFilename(fileToArchive);
				// The target name is free, so the source is copied and becomes the append target.
				if (!File.Exists(destFile))
				{
					File.Copy(fileToArchive, destFile);
					mLastCreatedFileName = destFile;
					mLastCreatedDateTime = DateTime.Now;
				}
				else if (mLastCreatedFileName == null)
				{
					// The name exists but nothing is recorded yet, as after startup or a settings
					// update: the existing file is adopted with its creation time. Archive then
					// runs again and the rate decides between append and a new file; it cannot
					// come back here because a name is now set.
					mLastCreatedFileName = destFile;
					mLastCreatedDateTime = File.GetCreationTime(destFile);
					Archive(fileToArchive);
				}
				else
				{
					// Reached when a file was already recorded and the built name is already
					// taken, so the name did not change since the last new file.
					throw new BSTierException(string.Format("Archive Failure. Archive File already exist - {0}\n The DateTime filename qualifier might not be unique enough for the Create New File Frequency rate (e.g. for file DateTime format '_yyyMMdd' you need to select at least a new file frequency of 'perDay'.  New file frequency 'perHour' will fail.)", destFile));
				}
						
			}
			catch (SystemException sysEx)
			{ throw new BSTierException(string.Format("Archive Failure. Failed archiving File - {0} to File - {1}", fileToArchive, destFile), sysEx); }
		}

		private void AppendFile(string fileToArchive)
		{
			string fileContents = null;
			try
			{
				using (StreamReader reader = new StreamReader(fileToArchive))
				{ fileContents = reader.ReadToEnd(); }
			}
			catch (SystemException sysEx)
			{ throw new BSTierException("Archive Failure. Failed reading file data to archive - " + fileToArchive, sysEx); }
			
			try
			{
				if (fileContents != null)
				{
					// Appends the whole source text to the last created archive file.
					using (StreamWriter writer = File.AppendText(mLastCreatedFileName))
					{ writer.Write(fileContents); }
				}
			}
			catch (SystemException)
			{
				// If writing fails, a new archive file is tried instead.
				SaveNewFile(fileToArchive);
			}
		}

		private string BuildArchFilename(string fullFilename)
		{
			string destFile = null;
			string filename = Path.GetFileNameWithoutExtension(fullFilename);
			string extension = Path.GetExtension(fullFilename);

			if (!mMonitorFileParams.IsApplyDate)
			{
				// Without a date the name never changes, so a second new file with that name hits
				// the exception above.
				destFile = string.Format("{0}\\{1}{2}", mMonitorFileParams.ArchivePath, filename, extension);
			}
			else if (mMonitorFileParams.ArchDateAppendLoc == MonitorFileParams.ArchDateLoc.Prepend)
			{
				// The date text goes before the file name; the else branch puts it between the
				// name and the extension.
				destFile = string.Format("{0}\\{1}{2}{3}", mMonitorFileParams.ArchivePath, DateTime.Now.ToString(mMonitorFileParams.ArchiveDateFormat), filename, extension);																																			 
			}
			else
			{
				destFile = string.Format("{0}\\{1}{2}{3}", mMonitorFileParams.ArchivePath, filename, DateTime.Now.ToString(mMonitorFileParams.ArchiveDateFormat), extension);
			}
			return destFile;
		}

		public void UpdateMonitorFileParams(MonitorFileParams monitorFileParams)
		{
			mMonitorFileParams = monitorFileParams;
			// Clearing the name makes the next archive call start or adopt a file under the new
			// settings.
			mLastCreatedFileName = null;
			mLastCreatedDateTime = new DateTime(2010, 1, 1);
		}

		public void ArchiveFile(string fileToArchive)
		{
			if (mMonitorFileParams != null  &&  mMonitorFileParams.IsArchive)
			{ 
				Archive(fileToArchive);
			}
		}

		public void DeleteFile(string file)
		{
			// A file that is already gone is skipped without error.
			if (mMonitorFileParams != null  &&  mMonitorFileParams.IsDeleteFile  &&  File.Exists(file))
			{
				File.Delete(file);
			}
		}

	}
}
