/*
 * Holds byte counts read and total for a download.
 */
using UnityEngine;

internal class FTPDownloader
{
	private long _bytesRead;
	private long _totalBytes;
}
