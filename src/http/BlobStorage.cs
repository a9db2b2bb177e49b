/*
 * Defines result codes for blob lookups (found, not found, inaccessible) and blob downloads
 * (downloaded, not found, failed).
 */
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using log4net;
using System;
using System.Net.Http;
using System.Threading.Tasks;


namespace Launcher.http;

/// <summary>
/// Lookup result...
/// </summary>
public enum BlobLookupStatus
{
    Found,
    NotFound,
    Inaccessible
}

public enum BlobDownloadStatus
{
    Downloaded,
    NotFound,
    Failed
}
