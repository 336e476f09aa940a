/*
 * Keeps media running in the background in two ways: Chromium switches that turn off background
 * suspension and throttling, and a page script that WebView2 runs at each document creation.
 * RegisterAsync replaces any previously registered script and also runs the script in the page
 * already open. Because the script installs itself only once per window, the posted __videoback
 * message is what turns an installed copy on or off, and the script forwards that message to child
 * frames.
 */
using Microsoft.Web.WebView2.Core;

namespace NorbeNor;

// Videoback: küçültme, başka sekmeye geçme veya pencere odaktan çıkınca videolar durmasın.
// Sayfaya document.hidden / visibilityState / webkitHidden / hasFocus görünür gösterilir,
// visibilitychange / webkitvisibilitychange / blur olayları yakalama aşamasında durdurulur;
// site gizliyken videoyu kendisi durdurursa video yeniden oynatılır.
public static class VideoBack
{
    public const string Name = "Videoback";
    /// <summary>
    /// These switches take effect only when passed as browser arguments while the WebView2
    /// environment is being created.
    /// </summary>
    public const string BrowserArguments =
        "--disable-background-media-suspend --disable-renderer-backgrounding " +
        "--disable-background-timer-throttling --disable-backgrounding-occluded-windows " +
        "--disable-features=BackgroundVideoPauseOptimization";

    /// <summary>
    /// Read on every call, so each RegisterAsync uses the current setting.
    /// </summary>
    public static bool Enabled => Storage.Settings.VideoBack;

    // Eski betiği çıkarır, yenisini ayarın durumuyla kaydeder ve açık sayfada da uygular.
    // Kayıtlı betik her yeni belge oluşturulurken çalışır.
    public static async Task<string> RegisterAsync(CoreWebView2 core, string previousId)
    {
        // Returns the id of the newly registered script, which must be passed back as previousId
        // next time so only one copy stays registered. With no core, the old id is returned
        // unchanged.
        if (core is null) return previousId;
        if (previousId is not null) core.RemoveScriptToExecuteOnDocumentCreated(previousId);
        // The script embeds the current setting. When it is on, the hidden and visibilityState
        // getters report visible and hasFocus returns true. It also stops visibilitychange events
        // and window blur in the capture phase. It plays a medium again if that medium had been
        // playing and then paused while the page is actually hidden.
        var id = await core.AddScriptToExecuteOnDocumentCreatedAsync(Script(Enabled));
        // Running the script now covers the page already loaded. The appended postMessage updates
        // the flag in a copy installed earlier, whose install guard skips reinstalling.
        try { await core.ExecuteScriptAsync(Script(Enabled) + "window.postMessage({__videoback:" + (Enabled ? "true" : "false") + "},'*');"); }
        catch { }   // sayfada betiğin çalıştırılamadığı durumlar (hata sayfası vb.)
        return id;
    }

    // Betik sayfaya bir kez kurulur; kapalıyken sayfanın gerçek görünürlüğünü aynen gösterir.
    private static string Script(bool on) => @"
(function(){
if (!window.__videobackInstalled) {
  window.__videobackInstalled = true;
  var on = " + (on ? "true" : "false") + @";
  var D = Document.prototype;
  function getter(n){ var d = Object.getOwnPropertyDescriptor(D, n); return d && d.get; }
  var gHidden = getter('hidden'), gState = getter('visibilityState'),
      gWHidden = getter('webkitHidden'), gWState = getter('webkitVisibilityState'), hasFocus = D.hasFocus;
  function realHidden(){ try { return gHidden ? gHidden.call(document) : false; } catch(e){ return false; } }
  function def(n, g, v){ if (!g) return; try { Object.defineProperty(D, n, { configurable: true, enumerable: true,
      get: function(){ return on ? v : g.call(this); } }); } catch(e){} }
  def('hidden', gHidden, false);
  def('visibilityState', gState, 'visible');
  def('webkitHidden', gWHidden, false);
  def('webkitVisibilityState', gWState, 'visible');
  try { D.hasFocus = function(){ return on ? true : hasFocus.call(this); }; } catch(e){}
  function stop(e){ if (on && (e.type !== 'blur' || e.target === window)) e.stopImmediatePropagation(); }
  document.addEventListener('visibilitychange', stop, true);
  document.addEventListener('webkitvisibilitychange', stop, true);
  window.addEventListener('visibilitychange', stop, true);
  window.addEventListener('blur', stop, true);
  // Gizliyken site videoyu kendisi durdurursa yeniden oynat
  var playing = new WeakSet();
  document.addEventListener('playing', function(e){ if (e.target instanceof HTMLMediaElement) playing.add(e.target); }, true);
  document.addEventListener('pause', function(e){
    var v = e.target;
    if (!(v instanceof HTMLMediaElement)) return;
    if (on && realHidden() && playing.has(v) && !v.ended) {
      setTimeout(function(){ if (v.paused && !v.ended && realHidden()) { try { var p = v.play(); if (p && p.catch) p.catch(function(){}); } catch(x){} } }, 0);
    } else playing.delete(v);
  }, true);
  document.addEventListener('ended', function(e){ playing.delete(e.target); }, true);
  // Araçlar > Videoback açılıp kapanınca: durumu al ve alt çerçevelere ilet
  window.addEventListener('message', function(e){
    var d = e.data;
    if (!d || typeof d !== 'object' || !('__videoback' in d)) return;
    on = !!d.__videoback;
    for (var i = 0; i < window.frames.length; i++) { try { window.frames[i].postMessage(d, '*'); } catch(x){} }
  });
}
})();";
}
