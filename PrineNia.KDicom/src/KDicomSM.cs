/*
 * Holds settings and shared state for the service manager: live sockets and worker tasks keyed by
 * connection id. The settings are read at Start or copied into each new socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
namespace PrineNia.KDicom;
public sealed partial class KDicomSM:IAsyncDisposable {
 readonly ConcurrentDictionary<int,KDicomSocket> sockets=new();
 readonly ConcurrentDictionary<int,Task> workers=new();
 public string CalledAE{get;set;}="PRINENIA";
 public bool ValidateCalledAE{get;set;}=true;
 public Func<KDicomAssociate,bool>? ApprovePeer{get;set;}
 public Func<KDicomSocket,KDicomSOP,CancellationToken,Task>? RequestReceived{get;set;}
 public TimeSpan Timeout{get;set;}=TimeSpan.FromSeconds(30);
 /// <summary>
 /// Start rejects values below 1.
 /// </summary>
 public int MaximumConnections{get;set;}=3;
 public string TempDirectory{get;set;}=Path.GetTempPath();
 /// <summary>
 /// Keys are abstract syntax UIDs, and values are transfer syntax UIDs in order of preference.
 /// </summary>
 public Dictionary<string,string[]> SupportedClasses{get;}=new() {["1.2.840.10008.1.1"]=["1.2.840.10008.1.2"]};
 public HashSet<string> ReverseRoleClasses{get;}=[];
}
