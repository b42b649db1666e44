// Passes an in-scope page's action to the native host and answers with the host's state and message.
importScripts("scope.js");

chrome.runtime.onMessage.addListener((request, sender, sendResponse) => {
  if (!sender.url || !inScope(sender.url))
    return false;
  // The host refuses any key but "action", and exits without a reply on a request that it refuses.
  chrome.runtime.sendNativeMessage("com.zenretia.ghub_control", { action: request.action }, (reply) => {
    sendResponse(reply || { state: "error", message: chrome.runtime.lastError && chrome.runtime.lastError.message });
  });
  return true;
});
