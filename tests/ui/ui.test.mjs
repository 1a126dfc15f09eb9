// The interface in Chromium, against the program started in browser mode with the stand-in sources.
import { test, before, after } from 'node:test';
import assert from 'node:assert/strict';
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import net from 'node:net';
import os from 'node:os';
import path from 'node:path';
import { chromium } from 'playwright-core';

const root = path.resolve(import.meta.dirname, '..', '..');
const bin = path.join(root, 'src', 'ArsaBulAtlas', 'bin', 'Debug', 'net48');
const urlFile = path.join(bin, 'TestSonuclari', 'browser-url.txt');
let sources, program, browser, page;

before(async () => {
  const port = await new Promise(resolve => {
    const probe = net.createServer().listen(0, '127.0.0.1', () => { const { port } = probe.address(); probe.close(() => resolve(port)); });
  });
  sources = spawn('python3', [path.join(root, 'stubs', 'sources.py'), String(port)], { stdio: 'ignore' });
  const data = fs.mkdtempSync(path.join(os.tmpdir(), 'arsabul-'));
  fs.mkdirSync(path.join(data, 'ArsaBul'));
  fs.writeFileSync(path.join(data, 'ArsaBul', 'workspace.json'), JSON.stringify({ latitude: 40.9904, longitude: 29.0291 }));
  fs.rmSync(urlFile, { force: true });
  program = spawn('mono', [path.join(bin, 'ArsaBulAtlas.exe'), '--server-test'],
    { stdio: 'ignore', env: { ...process.env, ARSABUL_SOURCES: `http://127.0.0.1:${port}`, XDG_DATA_HOME: data } });
  for (let i = 0; !fs.existsSync(urlFile); i++) {
    assert.ok(i < 300, 'the program wrote no browser-url.txt');
    await new Promise(resolve => setTimeout(resolve, 100));
  }
  browser = await chromium.launch({ executablePath: '/usr/bin/chromium', args: ['--disable-gpu', '--disable-quic', '--no-first-run',
    '--disable-background-networking', '--disable-component-update', '--disable-sync'] });
  page = await browser.newPage();
  await page.goto(fs.readFileSync(urlFile, 'utf8'));
});

after(async () => {
  await browser?.close();
  program?.kill();
  sources?.kill();
});

async function lookup(latitude, longitude) {
  await page.fill('#latitude', latitude);
  await page.fill('#longitude', longitude);
  await page.click('#coordinate-form button');
  await page.waitForFunction(() => !window.__diagnostics().status.includes('alınıyor'));
}

test('the old workspace fills the form at start', async () => {
  await page.waitForFunction(() => document.getElementById('latitude').value === '40.9904');
  assert.equal(await page.inputValue('#longitude'), '29.0291');
});

test('the self-test point shows its parcel, zoning and nine tiles', async () => {
  await lookup('40.983885', '37.876375');
  assert.match(await page.textContent('#parcel'), /1203 \/ 7/);
  assert.match(await page.textContent('#zoning'), /Konut alanı/);
  await page.waitForFunction(() => window.__diagnostics().tiles === 9);
});

test('the drawing is saved with its edge lengths and area', async () => {
  await page.click('#open-drawing');
  const [download] = await Promise.all([page.waitForEvent('download'), page.click('#save-drawing')]);
  assert.equal(download.suggestedFilename(), 'parsel-1203-7.svg');
  const svg = fs.readFileSync(await download.path(), 'utf8');
  assert.equal(svg.match(/\d+,\d\d m</g).length, 5);
  assert.match(svg, /Alan: 1\.46\d,\d\d m²/);
});

test('a point in no parcel shows the not-found message', async () => {
  await lookup('40.5', '37.5');
  assert.match(await page.textContent('#parcel'), /Kayıt bulunamadı/);
});
