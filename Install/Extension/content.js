// Relays the page's {type: "ghub-control", action} messages to the worker and posts the answer back.
if (inScope(location.href)) {
  window.addEventListener("message", (event) => {
    if (event.source !== window || !event.data || event.data.type !== "ghub-control")
      return;
    const action = event.data.action;
    chrome.runtime.sendMessage({ action }, (reply) => {
      reply = reply || { state: "error", message: chrome.runtime.lastError && chrome.runtime.lastError.message };
      window.postMessage({ type: "ghub-control-reply", action, state: reply.state, message: reply.message }, "*");
    });
  });
}
