/*
 * Plain data shapes: a manifest listing files with their sizes and hashes, and a download profile.
 */
using System.Collections.Generic;

public class Entry { public string path; public long size; public string sha256; }
public class Manifest { public int schema; public long sequence; public string release; public string language; public Entry[] files; }
/// <summary>
/// The languages field holds further profiles of this same shape, keyed by string, so profiles can
/// nest.
/// </summary>
public class Profile { public string manifestUrl; public string manifestSha256; public string contentBaseUrl; public string signatureUrl; public string publicKeyXml; public Dictionary<string,Profile> languages; }
