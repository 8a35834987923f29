/*
 * Looks up a domain's DNS TXT record by running nslookup and turns the quoted record text into a
 * list of SIP server URIs in EIGCServerURIs. IsValidDomain checks the domain before
 * CreateEIGCServerLookupProcess starts the process. ResolveEIGCServer then reads the output at
 * once and blocks, while ResolveEIGCServerAsync waits for the process to exit in a coroutine. Both
 * paths pass the text through ReadEIGCServerLookupProcessResponse and
 * ProcessEIGCServerLookupResponse, which replaces the list. Only the blocking path then picks one
 * URI at random.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class EIGCResolver : MonoBehaviour {
	// The resulting list of EIGC Server URIs can be retrieved here after calling "ResolveEIGCServer"
	public List<string> EIGCServerURIs = new List<string>();


	public static bool IsValidEIGCServerURI(string uri)
	{
		// for now the only thing we require is the "sip:" prefix
		return uri.StartsWith("sip:");
	}


	public string ResolveEIGCServer(string domain)
	{
		Process process = CreateEIGCServerLookupProcess(domain);
		if (process == null)
			return null;  // failed to start process

		string response = ReadEIGCServerLookupProcessResponse(domain, process);
		if (string.IsNullOrEmpty(response))
			return null;
				
		if (! ProcessEIGCServerLookupResponse(response))
			return null;

		if (EIGCServerURIs.Count == 0)
			return null;

		// Seeding with tick count plus process id and drawing from [0, Count) picks one host
		// evenly; with three URIs the index is 0, 1 or 2.
		System.Random rand = new System.Random(System.Environment.TickCount + System.Diagnostics.Process.GetCurrentProcess().Id);
		int index = rand.Next(0, EIGCServerURIs.Count);
		return EIGCServerURIs[index];
	}


	public bool ResolveEIGCServerAsync(string domain)
	{
		Process process = CreateEIGCServerLookupProcess(domain);
		if (process != null) {
			// The coroutine fills EIGCServerURIs once nslookup exits; the return value only says
			// whether the process started.
			StartCoroutine(ResolveEIGCServer_AsyncRoutine(domain, process));
		}
		
		return (process != null);
	}


	private static bool IsValidDomain(string domain)
	{
		// A leading '-' would make nslookup read the domain as an option, and beyond that only
		// letters, digits, '.', '-' and '_' pass, so no spaces reach the command line.
		if (string.IsNullOrEmpty(domain) || domain.StartsWith("-"))
			return false;

		foreach (char ch in domain) {
			if (!char.IsLetterOrDigit(ch) && ch != '.' && ch != '-' && ch != '_')
				return false;
		}

		return true;
	}


	private Process CreateEIGCServerLookupProcess(string domain)
	{
		if (!IsValidDomain(domain)) {
			UnityEngine.Debug.LogWarning("The nslookup process failed to start");
			return null;
		}

		// DNS setup
		ProcessStartInfo p = new ProcessStartInfo("nslookup");
		p.Arguments = "-type=TXT " + domain;
		p.RedirectStandardOutput = true;
		p.UseShellExecute = false;
		p.WindowStyle = ProcessWindowStyle.Hidden;
		p.CreateNoWindow = true;
		
		Process process = Process.Start(p);
		if (process == null) {
			UnityEngine.Debug.LogWarning("The nslookup process failed to start");
		}

		return process;
	}


	private string ReadEIGCServerLookupProcessResponse(string domain, Process process)
	{
		string response = null;
		try
		{
			response = process.StandardOutput.ReadToEnd();
		} catch (Exception e)
		{
			UnityEngine.Debug.LogWarning("failed to read nslookup output: " + e.ToString());
			return null;
		}
		finally
		{
			// The process is disposed whether the read succeeds or throws, so callers must not
			// touch it afterwards.
			process.Dispose();
		}

		UnityEngine.Debug.Log("Got response: " + response);

		// retrieve everything between " and "
		try
		{
			// Takes the text after the first "text =", then the part between the first pair of
			// double quotes; if either is missing, the indexing throws and null is returned.
			string[] s = response.Split(new string[]{"text ="}, StringSplitOptions.None);
			s = s[1].Split('"');
			return s[1];
		}catch(IndexOutOfRangeException)
		{
			return null;
		}
	}


	// this needs to be called from the main thread only
	private IEnumerator ResolveEIGCServer_AsyncRoutine(string domain, Process process)
	{
		while (! process.HasExited) {
			yield return new WaitForEndOfFrame();
		}

		string response = ReadEIGCServerLookupProcessResponse(domain, process);
		if (string.IsNullOrEmpty(response))
			yield break;

		if (! ProcessEIGCServerLookupResponse(response))
			yield break;
	}


	private bool ProcessEIGCServerLookupResponse(string response)
	{
		// the lookup returns key=value pairs separated by ';' (basedn, prefixdn, hostname, ...)
		string[] sections = response.Split (';');

		string basedn = string.Empty;
		string prefixdn = string.Empty;
		string hostname = string.Empty;

		foreach(string section in sections) {
			string[] attribs = section.Split('=');
			// Keys match by substring, and a later section with the same key overwrites an earlier
			// one.
			if (attribs[0].Contains("basedn")) {
				basedn = attribs[1];
			}
			else if (attribs[0].Contains("prefixdn")) {
				prefixdn = attribs[1];
			} else if (attribs[0].Contains("hostname")) {
				hostname = attribs[1];
			}
		}

		// did we get them all?
		if (string.IsNullOrEmpty (basedn) ||
			string.IsNullOrEmpty (prefixdn) ||
			string.IsNullOrEmpty (hostname)) {
			return false;
		}

		// got 'em all
		basedn = basedn.Trim(new char[]{ ' ', '\t', '\n', '\v', '\f', '\r', '"'});
		prefixdn = prefixdn.Trim(new char[]{ ' ', '\t', '\n', '\v', '\f', '\r', '"'});
		hostname = hostname.Trim(new char[]{ ' ', '\t', '\n', '\v', '\f', '\r', '"'});
		
		string[] hostnames = hostname.Split(',');
		
		// build a list of URIs from the different hosts	
		EIGCServerURIs = new List<string>(hostnames.Length);
		foreach(string host in hostnames) {
			// build the complete string
			EIGCServerURIs.Add( prefixdn + host + basedn );
		}

		return true;
	}
}
