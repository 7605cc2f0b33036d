/*
 * Adds support messaging, trial start, anonymous event reporting and wallpaper downloads to the
 * cloud client. Session-bound calls wait on the shared serial semaphore, refresh access, and
 * release the semaphore in finally. A wallpaper request fetches a device challenge, signs its
 * payload with the device key, and carries the bearer token, device id, challenge id and signature
 * as headers. Download builds one such request for the manifest and sends it outside the
 * semaphore. In both steps, 401/403/409 go through RejectWallpaperAccess and become
 * UnauthorizedAccessException, while 429 and 5xx become IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PeldaRo
{
 internal sealed partial class PipCloud
 {
  public async Task SendSupportMessage(string thread, string message, string[] attachments){
   await serial.WaitAsync();
   try{
    await RefreshAccess();
    // Guid.Parse throws on a malformed thread id before anything is sent, and null attachments are
    // sent as an empty array.
    await Send("support/threads/"+Guid.Parse(thread).ToString()+"/messages", new { message=message, attachments=attachments ?? new string[0] }, true, Guid.NewGuid().ToString("N"), null, null, default(CancellationToken), null);
   }finally{serial.Release();}
  }
  public async Task StartTrial(){
   await serial.WaitAsync();
   try{
    await RefreshAccess();
    var response=await Send("trial/start", new { machineId=MachineTrialId(), platform="windows" }, true, null, null, null, default(CancellationToken), null);
    ReadTrial(response);
   }finally{serial.Release();}
  }
  /// <summary>
  /// Callers cannot await this, and HTTP, cancellation and invalid-operation failures are dropped
  /// silently.
  /// </summary>
  static async void ReportAppEvent(PipServiceConfig cfg, string kind){
   if(cfg==null)return;
   try{
    using(var request=new HttpRequestMessage(HttpMethod.Post,new Uri(new Uri(cfg.apiBase),"public/app-event"))){
     request.Content=new StringContent("{\"kind\":\""+kind+"\",\"platform\":\"windows\"}",Encoding.UTF8,"application/json");
     // The response is disposed without checking its status or reading its body.
     using(var response=await http.SendAsync(request)){}
    }
   }
   catch(HttpRequestException){}
   catch(TaskCanceledException){}
   catch(InvalidOperationException){}
  }
  async Task<byte[]> Download(){
   using(var request=await WallpaperRequest(null)){
    // This one 18-second token bounds both the header wait and every body read.
    using(var source=new CancellationTokenSource(TimeSpan.FromSeconds(18)))
    using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,source.Token)){
     int code=(int)response.StatusCode;
     if(code==401 || code==403 || code==409){RejectWallpaperAccess(code);throw new UnauthorizedAccessException("Wallpaper authorization rejected.");}
     if(code>=500 || code==429)throw new IOException("Wallpaper service unavailable.");
     if(code!=200)throw new InvalidDataException("Unexpected wallpaper catalog response.");
     var length=response.Content.Headers.ContentLength;
     // A missing Content-Length compares false here, so the size is then enforced only while
     // streaming.
     if(length>1048576)throw new InvalidDataException("Wallpaper catalog too large.");
     using(var stream=await response.Content.ReadAsStreamAsync())
     using(var output=new System.IO.MemoryStream()){
      byte[] buffer=new byte[8192]; int read;
      while((read=await stream.ReadAsync(buffer,0,buffer.Length,source.Token))>0){
       // The check runs before writing, so 1,044,480 bytes already buffered plus an 8,192-byte
       // read (1,052,672) throws.
       if(output.Length+read>1048576)throw new InvalidDataException("Wallpaper catalog too large.");
       output.Write(buffer,0,read);
      }
      return output.ToArray();
     }
    }
   }
  }
  internal async Task<HttpRequestMessage> WallpaperRequest(string hash){
   Dictionary<string, object> challenge=null;
   string signature=null;
   if(hash!=null){
    // \A and \z require exactly 64 lowercase hex characters with no trailing newline.
    if(!Regex.IsMatch(hash, "\\A[0-9a-f]{64}\\z"))throw new InvalidDataException("Invalid wallpaper digest.");
   }
   await serial.WaitAsync();
   try{
    try{
    // This throws before any network call, and the catch below does not handle it.
    if(!BaseLicenseCurrent)throw new UnauthorizedAccessException();
    await RefreshAccess();
    challenge=await Send("devices/challenges", new { purpose="wallpapers", deviceId=session.Device }, true, null, null, null, default(CancellationToken), null);
    using(var key=DeviceKey(false))
    using(var sign=new ECDsaCng(key){HashAlgorithm=CngAlgorithm.Sha256})
     signature=PipLicense.Encode(sign.SignData(PipLicense.Decode(Field(challenge,"payload"))));
    string path=hash==null ? "wallpapers/manifest" : "wallpapers/objects/"+hash;
    var request=new HttpRequestMessage(HttpMethod.Get,new Uri(new Uri(cfg.apiBase),path));
    request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",session.Access);
    request.Headers.Add("X-Device-Id",session.Device);
    request.Headers.Add("X-Challenge-Id",Field(challenge,"challengeId"));
    request.Headers.Add("X-Device-Signature",signature);
    // The caller owns and must dispose the returned request.
    return request;
   }catch(PipHttpError error){
    if(error.Status==401 || error.Status==403 || error.Status==409){RejectWallpaperAccess(error.Status);throw new UnauthorizedAccessException("Wallpaper authorization rejected.", error);}
    if(error.Status>=500 || error.Status==429)throw new IOException("Wallpaper service unavailable.", error);
    // Other service errors propagate unchanged.
    throw;
   }
   }finally{serial.Release();}
  }
 }
}
