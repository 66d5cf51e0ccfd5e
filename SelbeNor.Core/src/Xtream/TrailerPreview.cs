/*
 * Builds a standalone HTML page that embeds a trailer player for a host web view and reads back
 * the messages it sends. VideoIdToPlay decides whether anything plays, Page wraps EmbedUrl in a
 * full-window iframe, and the page script posts player state codes through the web view message
 * channel, which StateOf maps to TrailerState. The script also defines sound and stop functions
 * for the host to call.
 */
using System.Net;

namespace SelbeNor.Core.Xtream;

public static class TrailerPreview
{
    public const int StartDelayMs = 1500;
    public const int CrossfadeMs = 600;

    public const string Origin = "https://trailers.example";
    public const string PageUrl = Origin + "/trailer.html";

    /// <summary>
    /// Reduced motion always yields null, so no trailer is chosen.
    /// </summary>
    public static string? VideoIdToPlay(string? trailer, bool reduceMotion) =>
        reduceMotion ? null : TrailerLink.VideoIdOf(trailer);

    public static Uri EmbedUrl(string videoId) =>
        new(TrailerLink.Embed(videoId).AbsoluteUri + "&origin=" + Uri.EscapeDataString(Origin));

    public static string Page(string videoId)
    {
        // The URL sits inside a quoted src attribute, so ampersands must become entities. In the
        // script, fit scales the frame to cover the window: a 1000x1000 window gives W 1777.8, H
        // 1000, left -388.9.
        var embed = WebUtility.HtmlEncode(EmbedUrl(videoId).AbsoluteUri);
        return "<!doctype html><html><head><meta charset=\"utf-8\"><style>"
             + "html,body{margin:0;height:100%;overflow:hidden;background:#000}"
             + "#p{position:absolute;border:0;pointer-events:none}"
             + "</style></head><body>"
             + "<iframe id=\"p\" src=\"" + embed + "\" allow=\"autoplay; encrypted-media\" tabindex=\"-1\"></iframe>"
             + "<script>"
             + "function post(s){try{window.chrome.webview.postMessage(String(s));}catch(e){}}"
             + "function fit(){var f=document.getElementById('p'),w=innerWidth,h=innerHeight,"
             + "W=Math.max(w,h*16/9),H=Math.max(h,w*9/16);"
             + "f.style.width=W+'px';f.style.height=H+'px';f.style.left=(w-W)/2+'px';f.style.top=(h-H)/2+'px';}"
             + "fit();addEventListener('resize',fit);"
             + "var player;function onYouTubeIframeAPIReady(){"
             + "player=new YT.Player('p',{events:{onStateChange:function(e){post(e.data);},onError:function(){post(-2);}}});}"
             + "function sound(on){if(!player)return;if(on){player.unMute();player.setVolume(100);}else{player.mute();}}"
             + "function stop(){try{player.mute();player.stopVideo();}catch(e){}}"
             + "</script>"
             + "<script src=\"https://www.youtube.com/iframe_api\" onerror=\"post(-2)\"></script>"
             + "</body></html>";
    }

    /// <summary>
    /// Null or unknown codes become Other; "-2" comes from onError or a failed API script load.
    /// </summary>
    public static TrailerState StateOf(string? message) => message?.Trim() switch
    {
        "1" => TrailerState.Playing,
        "0" => TrailerState.Ended,
        "-2" => TrailerState.Failed,
        _ => TrailerState.Other,
    };

    /// <summary>
    /// The label names the action offered, so muted shows the option to turn sound on.
    /// </summary>
    public static string SoundLabel(bool muted, bool arabic) => muted
        ? (arabic ? "تشغيل الصوت" : "Sound on")
        : (arabic ? "كتم" : "Mute");
}
