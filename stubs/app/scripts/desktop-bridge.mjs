// Stand-in for the TELTADOR backend (testnet node, wallet and miner), which cannot be had here.
// It speaks the app's newline-delimited JSON over stdio and does the work itself on one local
// chain: proof-of-work blocks at the profile's low difficulty, a wallet file whose private keys
// are encrypted under the password (scrypt + AES-256-GCM), signed payments and a local HTTP API.
// Usage: node desktop-bridge.mjs --profile network.json --data-dir DIR
import crypto from 'node:crypto';
import fs from 'node:fs';
import http from 'node:http';
import path from 'node:path';
import readline from 'node:readline';

const arg = (flag) => { const i = process.argv.indexOf(flag); return i > 0 ? process.argv[i + 1] : undefined; };
const profile = JSON.parse(fs.readFileSync(arg('--profile'), 'utf8'));
const dir = path.resolve(arg('--data-dir'));
fs.mkdirSync(dir, { recursive: true });
const file = (name) => path.join(dir, name);
const readJson = (p, fallback) => fs.existsSync(p) ? JSON.parse(fs.readFileSync(p, 'utf8')) : fallback;
const writeJson = (p, value) => fs.writeFileSync(p, JSON.stringify(value, null, 2));
const send = (message) => process.stdout.write(JSON.stringify(message) + '\n');
const sha = (algorithm, data) => crypto.createHash(algorithm).update(data).digest('hex');
const ATOMS = 100000000n;
const reward = BigInt(profile.rewardAtoms), fee = BigInt(profile.feeAtoms);

// 1 coin = 100000000 atoms; coins are decimal strings with 8 decimals, either separator typed.
function coins(atoms) { const a = BigInt(atoms); return `${a / ATOMS}.${String(a % ATOMS).padStart(8, '0')}`; }
function parseAtoms(text) {
  const m = /^(\d+)(?:[.,](\d{1,8}))?$/.exec(String(text ?? '').trim());
  if (!m) throw new Error('Enter an amount with at most 8 decimals.');
  const atoms = BigInt(m[1]) * ATOMS + BigInt((m[2] ?? '').padEnd(8, '0'));
  if (atoms <= 0n) throw new Error('The amount must be more than zero.');
  return atoms;
}

// An address is the first 100 hex digits of the SHA-512 of the Ed25519 public key (DER).
const addressOf = (publicKey) => sha('sha512', Buffer.from(publicKey, 'base64')).slice(0, 100);

// ---- chain -------------------------------------------------------------------------------
const blockHash = (b) => sha('sha256', JSON.stringify([b.height, b.prev, b.time, b.txs, b.nonce]));
const meetsTarget = (hash) => BigInt('0x' + hash) >> BigInt(256 - profile.difficultyBits) === 0n;
const genesis = { height: 0, prev: sha('sha256', profile.name), time: 0, txs: [], nonce: 0 };
genesis.hash = blockHash(genesis);
let chain = readJson(file('chain.json'), [genesis]);

function verifyTx(tx, balances) {
  const { sender, recipient, amount, fee: paid } = tx.body;
  if (addressOf(tx.publicKey) !== sender || tx.id !== sha('sha384', JSON.stringify(tx.body))) return false;
  const key = crypto.createPublicKey({ key: Buffer.from(tx.publicKey, 'base64'), format: 'der', type: 'spki' });
  if (!crypto.verify(null, Buffer.from(tx.id), key, Buffer.from(tx.signature, 'base64'))) return false;
  return recipient.length === 100 && BigInt(paid) === fee && (balances.get(sender) ?? 0n) >= BigInt(amount) + BigInt(paid);
}
function apply(balances, block) {
  for (const tx of block.txs) {
    const add = (a, v) => balances.set(a, (balances.get(a) ?? 0n) + v);
    if (tx.coinbase) { add(tx.coinbase, BigInt(tx.amount)); continue; }
    add(tx.body.sender, -(BigInt(tx.body.amount) + BigInt(tx.body.fee)));
    add(tx.body.recipient, BigInt(tx.body.amount));
  }
}
// Checks every stored block (links, work, signatures and balances) before the node connects.
function verifyChain() {
  const balances = new Map();
  for (let i = 1; i < chain.length; i++) {
    const b = chain[i], prior = new Map(balances);
    const spent = b.txs.filter((t) => !t.coinbase);
    if (b.prev !== chain[i - 1].hash || b.hash !== blockHash(b) || !meetsTarget(b.hash)
      || !spent.every((t) => verifyTx(t, prior))) throw new Error(`Block ${i} does not verify`);
    apply(balances, b);
    if (i % 50 === 0 || i === chain.length - 1) send({ event: 'progress', data: { stage: 'local', done: i, total: chain.length - 1 } });
  }
}
function balances() { const m = new Map(); for (const b of chain) apply(m, b); return m; }
const confirmedIn = (id) => chain.find((b) => b.txs.some((t) => t.id === id))?.height;

// ---- wallet ------------------------------------------------------------------------------
let settings = readJson(file('settings.json'), { address: '', threads: 1, mode: 'solo', poolUrl: '', worker: '', lastWalletPath: '' });
let wallet = null, walletPath = '', keys = null, selected = '';
const saveSettings = () => writeJson(file('settings.json'), settings);
const saveWallet = () => writeJson(walletPath, wallet);
const derive = (password) => crypto.scryptSync(String(password ?? ''), Buffer.from(wallet.salt, 'base64'), 32);

function seal(privateKey, key) {
  const iv = crypto.randomBytes(12), cipher = crypto.createCipheriv('aes-256-gcm', key, iv);
  const data = Buffer.concat([cipher.update(privateKey), cipher.final()]);
  return { iv: iv.toString('base64'), tag: cipher.getAuthTag().toString('base64'), data: data.toString('base64') };
}
function unseal(sealed, key) {
  const decipher = crypto.createDecipheriv('aes-256-gcm', key, Buffer.from(sealed.iv, 'base64'));
  decipher.setAuthTag(Buffer.from(sealed.tag, 'base64'));
  try { return Buffer.concat([decipher.update(Buffer.from(sealed.data, 'base64')), decipher.final()]); }
  catch { throw new Error('The wallet password is incorrect.'); }
}
function addKey(key) {
  const pair = crypto.generateKeyPairSync('ed25519');
  const publicKey = pair.publicKey.export({ format: 'der', type: 'spki' }).toString('base64');
  const entry = { address: addressOf(publicKey), label: '', publicKey, sealed: seal(pair.privateKey.export({ format: 'der', type: 'pkcs8' }), key) };
  wallet.addresses.push(entry);
  return entry.address;
}
// Decrypts every key; a wrong password fails on the first one and leaves the wallet locked.
function unlock(password) {
  const key = derive(password), opened = new Map();
  wallet.addresses.forEach((a, i) => {
    opened.set(a.address, unseal(a.sealed, key));
    send({ event: 'progress', data: { stage: 'wallet', done: i + 1, total: wallet.addresses.length } });
  });
  keys = opened;
  return key;
}
function openFile(p) {
  wallet = readJson(p, null);
  if (!wallet?.addresses) throw new Error('This file is not a TELTADOR wallet.');
  walletPath = path.resolve(p); keys = null;
  if (!wallet.addresses.some((a) => a.address === selected)) selected = wallet.addresses[0]?.address ?? '';
  settings.lastWalletPath = walletPath; saveSettings();
}
const needWallet = () => { if (!wallet) throw new Error('Open a wallet first.'); };
const needUnlocked = () => { needWallet(); if (!keys) throw new Error('Unlock the wallet first.'); };

// ---- payments ----------------------------------------------------------------------------
let review = null, mempool = [];
let payment = readJson(file('pending-payment.json'), null);
const pendingOut = (address) => mempool.filter((t) => t.body.sender === address)
  .reduce((s, t) => s + BigInt(t.body.amount) + BigInt(t.body.fee), 0n);
function paymentView() {
  if (!payment) return { status: 'none' };
  const { body, id } = payment.tx, height = confirmedIn(id) ?? 0;
  const status = height ? 'confirmed' : mempool.some((t) => t.id === id) ? 'pending' : 'unknown';
  const total = BigInt(body.amount) + BigInt(body.fee);
  return { id, status, height, sender: body.sender, recipient: body.recipient, amountAtoms: body.amount, feeAtoms: body.fee,
    amount: coins(body.amount), fee: coins(body.fee), total: coins(total), explorerUrl: `${localUrl}/tx/${id}`,
    error: status === 'unknown' ? 'The payment is not in a block yet. Resubmit it.' : '' };
}
function submit(tx) {
  if (confirmedIn(tx.id) || mempool.some((t) => t.id === tx.id)) return;
  const b = balances();
  for (const t of mempool) apply(b, { txs: [t] });
  if (!verifyTx(tx, b)) throw new Error('The node rejected the payment.');
  mempool.push(tx);
}

// ---- mining ------------------------------------------------------------------------------
let mining = false, attempts = 0, rate = 0, shares = 0, candidate = null, rateStart = Date.now();
function newCandidate() {
  const tip = chain[chain.length - 1], txs = mempool.slice();
  const fees = txs.reduce((s, t) => s + BigInt(t.body.fee), 0n);
  candidate = { height: tip.height + 1, prev: tip.hash, time: Date.now(), txs: [{ coinbase: settings.address, amount: String(reward + fees) }, ...txs], nonce: 0 };
}
function mine() {
  if (!mining) return;
  for (let i = 0; i < 4000 * settings.threads; i++, attempts++) {
    candidate.nonce++;
    const hash = blockHash(candidate);
    if (!meetsTarget(hash)) continue;
    chain.push({ ...candidate, hash }); shares++;
    writeJson(file('chain.json'), chain);
    mempool = mempool.filter((t) => !confirmedIn(t.id));
    newCandidate(); pushState();
    break;
  }
  const now = Date.now();
  if (now - rateStart >= 1000) { rate = attempts * 1000 / (now - rateStart); attempts = 0; rateStart = now; pushState(); }
  setImmediate(mine);
}

// ---- state and commands ------------------------------------------------------------------
let localUrl = '', connected = false;
function state() {
  const b = balances(), of = (a) => b.get(a) ?? 0n;
  const addresses = wallet?.addresses ?? [];
  const address = wallet ? selected : settings.address;
  const walletTotal = addresses.reduce((s, a) => s + of(a.address), 0n);
  return {
    connected, height: chain.length - 1, head: chain[chain.length - 1].hash, issuedSupply: String(reward * BigInt(chain.length - 1)),
    localUrl, mining, threads: settings.threads, attemptsPerSecond: Math.round(rate * 10) / 10, submittedShares: shares,
    mode: settings.mode, poolUrl: settings.poolUrl, worker: settings.worker, poolBalance: null, syncError: '',
    walletPath, lastWalletPath: settings.lastWalletPath, walletLocked: !keys,
    walletAddresses: addresses.map((a) => ({ address: a.address, label: a.label, balance: coins(of(a.address)) })),
    address, savedAddress: settings.address, savedAddressBalance: coins(of(settings.address)),
    walletBalance: coins(walletTotal), totalBalance: coins(of(address)),
    spendableBalance: coins(of(address) - pendingOut(address)), payment: paymentView(),
  };
}
const pushState = () => send({ event: 'state', data: state() });

const commands = {
  configure({ address, threads, mode, poolUrl, worker }) {
    if (address !== undefined && address !== '' && String(address).length !== 100) throw new Error('A mining address has 100 characters.');
    settings = { ...settings, ...(address !== undefined && { address }), ...(threads && { threads: Math.max(1, Math.min(64, threads | 0)) }),
      ...(mode && { mode }), ...(poolUrl !== undefined && { poolUrl }), ...(worker !== undefined && { worker }) };
    saveSettings(); if (mining) newCandidate(); return {};
  },
  startMining() {
    if (settings.mode === 'pool') throw new Error('Pool mining is not available on this local testnet node.');
    if (settings.address.length !== 100) throw new Error('Set a 100-character mining address first.');
    if (!mining) { mining = true; newCandidate(); setImmediate(mine); }
    return {};
  },
  stopMining() { mining = false; rate = 0; return {}; },
  createWallet({ password }) {
    if (String(password ?? '').length < 16) throw new Error('Use a password of at least 16 characters.');
    let p = file('wallet.json');
    for (let i = 2; fs.existsSync(p); i++) p = file(`wallet-${i}.json`);
    wallet = { version: 1, kdf: 'scrypt', salt: crypto.randomBytes(16).toString('base64'), addresses: [] };
    walletPath = p; keys = new Map();
    const key = derive(password), address = addKey(key);
    keys.set(address, unseal(wallet.addresses[0].sealed, key));
    selected = address; if (!settings.address) settings.address = address;
    settings.lastWalletPath = p; saveSettings(); saveWallet();
    return { address, path: p };
  },
  openWallet({ path: p, password }) { openFile(p); unlock(password); return { path: walletPath }; },
  unlockWallet({ password }) { needWallet(); unlock(password); return {}; },
  lockWallet() { keys = null; return {}; },
  closeWallet() { wallet = null; walletPath = ''; keys = null; selected = ''; review = null; return {}; },
  newAddress({ password }) {
    needUnlocked();
    const key = unlock(password), address = addKey(key);
    keys.set(address, unseal(wallet.addresses.at(-1).sealed, key));
    saveWallet(); return { address };
  },
  selectAddress({ address }) {
    needWallet();
    if (!wallet.addresses.some((a) => a.address === address)) throw new Error('That address is not in this wallet.');
    selected = address; review = null; return {};
  },
  nameAddress({ address, label }) {
    needUnlocked();
    const entry = wallet.addresses.find((a) => a.address === address);
    if (!entry) throw new Error('That address is not in this wallet.');
    entry.label = String(label ?? '').trim().slice(0, 64); saveWallet(); return {};
  },
  exportWallet({ path: p, address }) {
    needUnlocked();
    const addresses = wallet.addresses.filter((a) => !address || a.address === address);
    if (!addresses.length) throw new Error('That address is not in this wallet.');
    writeJson(p, { ...wallet, addresses }); return { addresses: addresses.length };
  },
  reviewPayment({ recipient, amount }) {
    needUnlocked();
    recipient = String(recipient ?? '').trim();
    if (recipient.length !== 100) throw new Error('A recipient address has 100 characters.');
    const atoms = parseAtoms(amount), b = balances();
    if ((b.get(selected) ?? 0n) - pendingOut(selected) < atoms + fee) throw new Error('The amount and fee are more than the spendable balance.');
    const body = { sender: selected, recipient, amount: String(atoms), fee: String(fee), nonce: crypto.randomBytes(8).toString('hex') };
    review = { id: sha('sha384', JSON.stringify(body)), body };
    return { id: review.id, sender: selected, recipient, amountAtoms: body.amount, feeAtoms: body.fee,
      amount: coins(atoms), fee: coins(fee), total: coins(atoms + fee) };
  },
  cancelPaymentReview() { review = null; return {}; },
  // Signs with the sender's key, decrypted by the password typed now, and saves only the public
  // signed transaction before it goes to the mempool.
  confirmPayment({ paymentId, password }) {
    needUnlocked();
    if (!review || review.id !== paymentId) throw new Error('Review the payment again.');
    const entry = wallet.addresses.find((a) => a.address === review.body.sender);
    const privateKey = crypto.createPrivateKey({ key: unseal(entry.sealed, derive(password)), format: 'der', type: 'pkcs8' });
    const tx = { id: review.id, body: review.body, publicKey: entry.publicKey, signature: crypto.sign(null, Buffer.from(review.id), privateKey).toString('base64') };
    payment = { tx }; writeJson(file('pending-payment.json'), payment);
    review = null; submit(tx); return { id: tx.id };
  },
  retryPayment({ paymentId }) {
    if (!payment || payment.tx.id !== paymentId) throw new Error('There is no saved payment with that id.');
    submit(payment.tx); return { id: paymentId };
  },
  exportPayment({ path: p }) {
    if (!payment) throw new Error('There is no payment to export.');
    writeJson(p, { ...payment.tx, height: confirmedIn(payment.tx.id) ?? 0, status: paymentView().status }); return { path: p };
  },
};

// ---- local HTTP API ----------------------------------------------------------------------
const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  const reply = (code, body) => { res.writeHead(code, { 'content-type': 'application/json' }); res.end(JSON.stringify(body)); };
  if (url.pathname === '/balance') return reply(200, { total: String(balances().get(url.searchParams.get('address')) ?? 0n) });
  const tx = url.pathname.startsWith('/tx/') && chain.flatMap((b) => b.txs.map((t) => ({ ...t, height: b.height }))).find((t) => t.id === url.pathname.slice(4));
  tx ? reply(200, tx) : reply(404, { error: 'not found' });
});

function shutdown() { mining = false; saveSettings(); writeJson(file('chain.json'), chain); server.close(); process.exit(0); }

const input = readline.createInterface({ input: process.stdin });
// The new state goes out before the result, so a caller that awaits the result sees its effect.
input.on('line', (line) => {
  let id, result;
  try {
    const request = JSON.parse(line); id = request.id;
    const handler = Object.hasOwn(commands, request.command) && commands[request.command];
    if (!handler) throw new Error(`Unknown command ${request.command}`);
    result = { event: 'result', id, ok: true, data: handler(request) };
  } catch (error) { result = { event: 'result', id, ok: false, error: error.message }; }
  pushState(); send(result);
});
input.on('close', shutdown);

verifyChain();
if (settings.lastWalletPath && fs.existsSync(settings.lastWalletPath)) openFile(settings.lastWalletPath);
server.listen(0, '127.0.0.1', () => {
  localUrl = `http://127.0.0.1:${server.address().port}`;
  connected = true;
  send({ event: 'activity', data: { message: `Local testnet node at height ${chain.length - 1}` } });
  pushState();
});
