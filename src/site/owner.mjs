// The owner bridge: answers the host's calls, posted through WebView2 as {id, method, args}.
import { initAsync, getVersions, OlmMachine, UserId, DeviceId } from "./sdk/index.mjs";

let machine = null, identity = null;

// The page's own journal, <store>-application-journal: one {mode} entry is appended per open.
function journal(mode) {
    return new Promise((resolve, reject) => {
        const request = indexedDB.open(identity.store + "-application-journal");
        request.onupgradeneeded = () => request.result.createObjectStore("entries", { autoIncrement: true });
        request.onerror = () => reject(request.error);
        request.onsuccess = () => {
            const database = request.result, transaction = database.transaction("entries", "readwrite");
            transaction.objectStore("entries").add({ mode });
            transaction.oncomplete = () => { database.close(); resolve(); };
            transaction.onerror = transaction.onabort = () => { database.close(); reject(transaction.error); };
        };
    });
}

async function describe() {
    const { account, user, device, store } = identity, keys = machine.identityKeys;
    const names = (await indexedDB.databases()).map(database => database.name).sort();
    return { account, user, device, store, public: { ed: keys.ed25519.toBase64(), curve: keys.curve25519.toBase64() }, database_names: names };
}

function sdkVersion() { return getVersions().git_description.replace(/^v/, ""); }

async function open({ mode, identity: id, unlock }) {
    await initAsync();
    // The store is encrypted with the unlock passphrase, so a wrong one throws on resume.
    machine = await OlmMachine.initialize(new UserId(id.user), new DeviceId(id.device), id.store, unlock);
    identity = id;
    await journal(mode);
    const binding = await describe();
    return mode === "enroll" ? { binding, sdk_version: sdkVersion() } : binding;
}

function close() { machine.close(); return true; }

const methods = { open, sdkVersion, describe, close };
chrome.webview.addEventListener("message", async ({ data: { id, method, args } }) => {
    let reply;
    try {
        if (!Object.hasOwn(methods, method)) throw new Error("unknown method: " + method);
        reply = { id, ok: true, result: await methods[method](args) };
    } catch (error) { reply = { id, ok: false, result: String(error) }; }
    chrome.webview.postMessage(reply);
});
chrome.webview.postMessage({ kind: "owner_bridge_ready" });
