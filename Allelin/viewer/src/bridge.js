// The page's side of the bridge: how a message reaches the program. The Linux program listens on
// WebKit's "allelin" handler, the Windows program on WebView2's channel; both take the object as
// it is. In a plain browser nobody listens and messages go nowhere.

export function poster(w) {
  const webkit = w.webkit && w.webkit.messageHandlers && w.webkit.messageHandlers.allelin;
  if (webkit) return (message) => webkit.postMessage(message);
  const webview = w.chrome && w.chrome.webview;
  if (webview) return (message) => webview.postMessage(message);
  return () => {};
}
