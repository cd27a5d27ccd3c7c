/*
 * Orders file path strings by creation time, earliest first, so that sorting a list with it puts
 * the files in the order they were created.
 */
using System;
using System.Collections;
using System.IO;

namespace MelvoTor.Data
{
	/// <summary>
	/// Summary description for FileDateSorter.
	/// </summary>
	public class FileDateSorter:IComparer
	{
		public FileDateSorter()
		{
		}
		int IComparer.Compare(Object x, Object y)
		{
			// Both items must be strings; anything else throws InvalidCastException.
			string fileX = (string)x;
			string fileY = (string)y;

			DateTime creationTimeX = File.GetCreationTime(fileX);
			DateTime creationTimeY = File.GetCreationTime(fileY);

			return creationTimeX.CompareTo(creationTimeY);
		}
	}
}
