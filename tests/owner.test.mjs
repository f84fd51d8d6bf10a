// Plays WebView2's part for the owner bridge page in Debian's Chromium, as OwnerHost sets it up.
import { test } from "node:test";
import assert from "node:assert/strict";
import { createServer } from "node:http";
import { mkdtempSync, readFileSync } from "node:fs";
import { tmpdir } from "node:os";
import { join } from "node:path";
import { chromium } from "playwright-core";

const root = new URL("..", import.meta.url).pathname, sdk = join(root, "node_modules/@matrix-org/matrix-sdk-crypto-wasm");
// The files the build embeds, and the response headers OwnerHost gives them.
const files = {
    "/": [join(root, "src/site/index.html"), "text/html"], "/owner.mjs": [join(root, "src/site/owner.mjs"), "text/javascript"],
    "/sdk/index.mjs": [join(sdk, "index.mjs"), "text/javascript"],
    "/sdk/pkg/matrix_sdk_crypto_wasm_bg.js": [join(sdk, "pkg/matrix_sdk_crypto_wasm_bg.js"), "text/javascript"],
    "/sdk/pkg/matrix_sdk_crypto_wasm_bg.wasm": [join(sdk, "pkg/matrix_sdk_crypto_wasm_bg.wasm"), "application/wasm"],
};
const [, first, second] = readFileSync(join(root, "src/OwnerHost.cs"), "utf8").match(/"(Cache-Control: [^"]*)" \+\s*"([^"]*)Content-Type: "/);
const headers = Object.fromEntries((first + second).split("\\r\\n").filter(Boolean).map(line => [line.slice(0, line.indexOf(": ")), line.slice(line.indexOf(": ") + 2)]));
const denied = [];
const server = createServer((request, response) => {
    const file = request.method === "GET" && files[request.url];
    if (!file) denied.push(request.method + " " + request.url);
    response.writeHead(file ? 200 : 403, { ...headers, "Content-Type": file ? file[1] : "text/plain" });
    response.end(file ? readFileSync(file[0]) : "");
});
await new Promise(resolve => server.listen(0, "127.0.0.1", resolve));
const origin = "http://127.0.0.1:" + server.address().port, profile = mkdtempSync(join(tmpdir(), "owner-"));

// Starts the browser on the profile and opens the page; call() posts a frame and waits for its answer.
async function bridge() {
    const context = await chromium.launchPersistentContext(profile, { executablePath: "/usr/bin/chromium",
        args: ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"] });
    const waiting = new Map();
    let ready;
    const readied = new Promise(resolve => ready = resolve);
    await context.exposeBinding("toHost", (source, message) => message.kind === "owner_bridge_ready" ? ready() : waiting.get(message.id)(message));
    await context.addInitScript(() => {
        const target = new EventTarget();
        window.chrome = { webview: { postMessage: message => window.toHost(message), addEventListener: (type, listener) => target.addEventListener(type, listener) } };
        window.fromHost = data => target.dispatchEvent(new MessageEvent("message", { data }));
    });
    const page = context.pages()[0] ?? await context.newPage();
    await page.goto(origin + "/");
    await readied;
    let sequence = 0;
    const call = (method, args = {}) => new Promise(resolve => {
        const id = ++sequence; waiting.set(id, resolve); page.evaluate(frame => window.fromHost(frame), { id, method, args });
    });
    return { call, close: () => context.close() };
}

test("enroll, then resume on the same profile with the binding, then a wrong unlock", async () => {
    const account = "0f8fad5b-d9cb-469f-a165-70867728950e", unlock = "correct-horse-battery-staple";
    const identity = { account, user: "@" + account + ":ixritia.local.invalid", device: "DEV1", store: "s1" };
    let page = await bridge();
    const enrolled = await page.call("open", { mode: "enroll", identity, binding: null, unlock, origin });
    assert.equal(enrolled.ok, true, enrolled.result);
    const { binding, sdk_version } = enrolled.result;
    assert.equal(sdk_version, "18.9.0");
    assert.match(binding.public.ed, /^[A-Za-z0-9+/]{43}$/);
    assert.match(binding.public.curve, /^[A-Za-z0-9+/]{43}$/);
    assert.deepEqual(binding.database_names, ["s1-application-journal", "s1::matrix-sdk-crypto", "s1::matrix-sdk-crypto-meta"]);
    assert.deepEqual(await page.call("describe"), { id: 2, ok: true, result: binding });
    assert.deepEqual(await page.call("close"), { id: 3, ok: true, result: true });
    await page.close();

    page = await bridge();
    assert.deepEqual(await page.call("open", { mode: "resume", identity, binding, unlock, origin }), { id: 1, ok: true, result: binding });
    assert.deepEqual(await page.call("sdkVersion"), { id: 2, ok: true, result: "18.9.0" });
    await page.close();

    page = await bridge();
    const refused = await page.call("open", { mode: "resume", identity, binding, unlock: unlock + "-wrong", origin });
    assert.equal(refused.ok, false);
    assert.deepEqual(Object.keys(refused), ["id", "ok", "result"]);
    await page.close();
    assert.deepEqual(denied, []);
    server.close();
});
