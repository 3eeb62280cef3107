// The launcher's page: sends commands to MainForm.Dispatch and shows its replies and events.
'use strict';
const SUPPORT = 'mailto:support@teldalio.example';
const T = {
  ru: {
    keyTitle: 'Ключ', keyText: 'Введите ключ доступа к игре.', keyHint: 'XXXX-XXXX-XXXX', activate: 'Активировать',
    notYou: 'Не вы? Вернуться в {0}', nickTitle: 'Ник', nickText: 'Выберите ник: 3–16 латинских букв, цифр или _.', save: 'Сохранить',
    free: 'свободен', bad: 'не подходит', same: 'это ваш ник', taken: 'занят',
    settings: 'Настройки', bugTitle: 'Сообщить об ошибке', news: 'Новости', installed: 'Установлена', onServer: 'На сервере',
    play: 'Играть', playing: 'Игра запущена', update: 'Обновить', install: 'Установить', verify: 'Проверить файлы', pause: 'Пауза',
    language: 'Язык', optTray: 'Сворачивать в трей при закрытии', optBackground: 'Обновлять игру в фоне', optLiveBg: 'Живой фон',
    folder: 'Папка игры', change: 'Изменить', open: 'Открыть', uninstall: 'Удалить игру', copy: 'Копировать', copied: 'Скопировано',
    logout: 'Выйти', quit: 'Закрыть лаунчер', closeBtn: 'Закрыть', bugHint: 'Что случилось?', bugLogs: 'Приложить логи',
    send: 'Отправить', sent: 'Отправлено, спасибо!', support: 'Поддержка', rateTitle: 'Оцените игру', rateHint: 'Пара слов (необязательно)',
    online: 'В игре: {0}', free_space: 'свободно {0}', freed: 'Удалено, освобождено {0}', confirmUninstall: 'Удалить файлы игры?',
    none: 'нет', offline: 'Нет связи с сервером. Последняя проверка: {0}; без проверки можно играть ещё {1} ч.',
    offlineOut: 'Нет связи с сервером, и время игры без проверки ({0} ч) вышло.', crashed: 'Игра завершилась с ошибкой — отчёт отправлен.',
    bgUpdate: 'Скачивается версия {0}…', launcherUpdated: 'Лаунчер обновлён до {0} — перезапуск…', moved: 'Папка перенесена.',
    st_check: 'Проверка', st_scan: 'Поиск готовых кусков', st_download: 'Загрузка', st_verify: 'Сверка', st_done: 'Готово',
    st_paused: 'Пауза', st_error: 'Ошибка', waiting: 'ждём сеть…',
    e_offline: 'нет связи', e_no_session: 'сессия закончилась', e_bad_key: 'ключ не подходит', e_busy: 'идёт загрузка',
    e_running: 'игра уже запущена', e_update: 'сначала обновите игру', e_not_installed: 'игра не установлена',
    e_offline_no_ticket: 'нет связи и нет сохранённого билета', e_write_fail: 'не удалось записать в папку игры',
    e_denied: 'доступ запрещён', e_no_file: 'файла нет на сервере', e_bad_hash: 'файл повреждён', e_no_space: 'нет места на диске',
    e_access: 'нет доступа к папке', e_io: 'ошибка диска', e_error: 'ошибка', e_nick_taken: 'ник занят', e_bad_nick: 'ник не подходит'
  },
  en: {
    keyTitle: 'Key', keyText: 'Enter your game access key.', keyHint: 'XXXX-XXXX-XXXX', activate: 'Activate',
    notYou: 'Not you? Back to {0}', nickTitle: 'Nickname', nickText: 'Choose a nickname: 3–16 Latin letters, digits or _.', save: 'Save',
    free: 'available', bad: 'not allowed', same: 'that is your nickname', taken: 'taken',
    settings: 'Settings', bugTitle: 'Report a bug', news: 'News', installed: 'Installed', onServer: 'On the server',
    play: 'Play', playing: 'Game running', update: 'Update', install: 'Install', verify: 'Verify files', pause: 'Pause',
    language: 'Language', optTray: 'Hide to the tray on close', optBackground: 'Update the game in the background', optLiveBg: 'Live background',
    folder: 'Game folder', change: 'Change', open: 'Open', uninstall: 'Remove the game', copy: 'Copy', copied: 'Copied',
    logout: 'Log out', quit: 'Quit the launcher', closeBtn: 'Close', bugHint: 'What happened?', bugLogs: 'Attach logs',
    send: 'Send', sent: 'Sent, thank you!', support: 'Support', rateTitle: 'Rate the game', rateHint: 'A few words (optional)',
    online: 'Playing: {0}', free_space: '{0} free', freed: 'Removed, {0} freed', confirmUninstall: 'Remove the game files?',
    none: 'none', offline: 'No connection to the server. Last check: {0}; you can play without one for {1} h more.',
    offlineOut: 'No connection to the server, and the time to play without a check ({0} h) is over.', crashed: 'The game crashed — a report was sent.',
    bgUpdate: 'Downloading version {0}…', launcherUpdated: 'Launcher updated to {0} — restarting…', moved: 'The folder was moved.',
    st_check: 'Checking', st_scan: 'Looking for reusable pieces', st_download: 'Downloading', st_verify: 'Verifying', st_done: 'Done',
    st_paused: 'Paused', st_error: 'Error', waiting: 'waiting for the network…',
    e_offline: 'no connection', e_no_session: 'session ended', e_bad_key: 'the key is not valid', e_busy: 'a download is running',
    e_running: 'the game is already running', e_update: 'update the game first', e_not_installed: 'the game is not installed',
    e_offline_no_ticket: 'no connection and no saved ticket', e_write_fail: 'could not write to the game folder',
    e_denied: 'access denied', e_no_file: 'file missing on the server', e_bad_hash: 'file damaged', e_no_space: 'no disk space',
    e_access: 'no access to the folder', e_io: 'disk error', e_error: 'error', e_nick_taken: 'nickname taken', e_bad_nick: 'nickname not allowed'
  }
};
const $ = id => document.getElementById(id);
let lang = 'ru', S = {}, check = null, rating = 0, running = false, busy = false;

function t(k, ...a) { return (T[lang][k] || k).replace(/\{(\d)\}/g, (m, i) => a[i]); }
function err(code) { return (T[lang]['e_' + code] || t('e_error')) + ' (' + code + ')'; }
function size(b) { return b > 0 ? (b / 1048576).toFixed(b < 10485760 ? 1 : 0) + ' MB' : ''; }
function msg(id, text, cls) { const e = $(id); e.textContent = text || ''; e.className = 'msg ' + (cls || ''); }
function notice(text) { const n = $('notice'); n.textContent = text; n.hidden = false; clearTimeout(notice.t); notice.t = setTimeout(() => n.hidden = true, 6000); }

// bridge: {id, cmd, args} out; {id, ok, result, error} back; {event, data} unrequested
const wait = {};
let seq = 0;
function cmd(name, args) {
  return new Promise((ok, fail) => {
    const id = 'p' + (++seq);
    wait[id] = { ok, fail };
    window.chrome.webview.postMessage({ id, cmd: name, args: args || {} });
  });
}
window.chrome.webview.addEventListener('message', e => {
  const m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
  if (m.id && wait[m.id]) { const w = wait[m.id]; delete wait[m.id]; m.ok ? w.ok(m.result) : w.fail(new Error(m.error)); }
  else if (m.event && on[m.event]) on[m.event](m.data);
});

function applyLang() {
  document.documentElement.lang = lang;
  document.querySelectorAll('[data-t]').forEach(e => e.textContent = t(e.dataset.t));
  document.querySelectorAll('[data-tp]').forEach(e => e.placeholder = t(e.dataset.tp));
  $('lang').value = lang;
  if ($('scr-main').classList.contains('on')) { news(); online(); dirInfo(); showGame(); offline(); }
}

function screen(name) {
  document.querySelectorAll('.screen').forEach(s => s.classList.toggle('on', s.id === 'scr-' + name));
  document.querySelectorAll('.panel').forEach(p => p.hidden = true);
}

async function start() {
  S = await cmd('state');
  lang = S.lang === 'en' ? 'en' : 'ru';
  for (const k of ['tray', 'background', 'liveBg']) $('opt-' + k).checked = S[k];
  document.body.classList.toggle('live', S.liveBg);
  running = S.running; busy = S.busy;
  on.winState(S);
  applyLang();
  S.hasKey ? main() : keyScreen();
}

// key and nick
async function keyScreen() {
  screen('key');
  const p = await cmd('prevKey');
  $('prev').hidden = !p.has;
  $('restore').textContent = t('notYou', p.nick || p.key || '…');
}
$('activate').onclick = async () => {
  const r = await cmd('activate', { key: $('key').value.trim() });
  if (!r.ok) return msg('keyMsg', err(r.code), 'err');
  msg('keyMsg', '');
  r.nickNeed ? nickScreen() : main();
};
$('restore').onclick = async e => {
  e.preventDefault();
  (await cmd('restoreKey')).ok ? main() : msg('keyMsg', err('no_session'), 'err');
};
function nickScreen() { screen('nick'); $('nickIn').focus(); }
$('nickIn').oninput = () => {
  clearTimeout(nickScreen.t);
  nickScreen.t = setTimeout(async () => {
    const r = await cmd('nickCheck', { nick: $('nickIn').value });
    if (!r.ok) return msg('nickState', err(r.code), 'err');
    const k = r.bad ? 'bad' : r.same ? 'same' : r.free ? 'free' : 'taken';
    msg('nickState', t(k), k === 'free' || k === 'same' ? 'good' : 'err');
  }, 350);
};
$('nickSave').onclick = async () => {
  const r = await cmd('nick', { nick: $('nickIn').value });
  if (!r.ok) return msg('nickState', err(r.code), 'err');
  if (check) check.nick = r.nick;
  main();
};

// main screen
function main() {
  screen('main');
  $('who').textContent = check && check.nick || '';
  refresh(); runCheck(); news(); online(); dirInfo();
  clearInterval(main.t); main.t = setInterval(online, 60000);
}
async function refresh() { S = await cmd('state'); running = S.running; busy = S.busy; showGame(); }
async function runCheck() {
  const r = await cmd('check');
  if (r.ok) return on.checked(r.data);
  if (r.code === 'no_session') return keyScreen();
  offline(r.code);
}
function offline(code) {
  if (code !== undefined) offline.code = code;
  const o = $('offline');
  o.hidden = offline.code !== 'offline';
  if (o.hidden) return;
  const left = (S.lastOk + S.offlineHours * 3600000 - Date.now()) / 3600000;
  o.textContent = S.lastOk && left > 0 ? t('offline', new Date(S.lastOk).toLocaleString(lang), Math.floor(left)) : t('offlineOut', S.offlineHours);
}
async function news() {
  const r = await cmd('news', { lang });
  const ul = $('newsList');
  ul.innerHTML = '';
  for (const n of (r && r.items) || []) {
    const li = document.createElement('li');
    li.innerHTML = '<b></b><small></small><div></div>';
    li.querySelector('b').textContent = n.title || '';
    li.querySelector('small').textContent = n.date || '';
    li.querySelector('div').textContent = n.text || '';
    if (n.url) { li.className = 'link'; li.onclick = () => cmd('open', { url: n.url }); }
    ul.appendChild(li);
  }
}
async function online() {
  const r = await cmd('online');
  $('online').textContent = r.ok && r.n >= 0 ? t('online', r.n) : '';
}
function showGame() {
  const server = check && check.version && check.version.version;
  $('verLocal').textContent = S.installed || t('none');
  $('sizeLocal').textContent = size(S.gameBytes);
  $('verServer').textContent = server || '—';
  $('sizeServer').textContent = check && check.version ? size(check.version.size) : '';
  $('update').textContent = t(S.installed ? 'update' : 'install');
  $('update').hidden = busy || !!S.installed && S.installed === server;
  $('verify').hidden = busy || !S.installed;
  $('pause').hidden = !busy;
  $('play').disabled = running || busy || !S.installed;
  $('play').textContent = t(running ? 'playing' : 'play');
}
function update(verify) { busy = true; showGame(); msg('progText', t('st_check')); $('fill').style.width = '0'; cmd('update', { verify }); }
$('update').onclick = () => update(false);
$('verify').onclick = () => update(true);
$('pause').onclick = () => cmd('pause');
$('play').onclick = async () => { msg('playMsg', ''); on.playResult(await cmd('play')); };

const on = {
  progress(p) {
    const final = p.Stage === 'done' || p.Stage === 'paused' || p.Stage === 'error';
    busy = !final;
    $('fill').style.width = (p.Total > 0 ? Math.min(100, 100 * p.Done / p.Total) : final && p.Stage === 'done' ? 100 : 0) + '%';
    let s = t('st_' + p.Stage) + (p.Version ? ' ' + p.Version : '');
    if (!final && p.Total > 0) s += ': ' + size(p.Done) + ' / ' + size(p.Total);
    if (p.Speed > 0 && p.Stage === 'download') s += ', ' + size(p.Speed) + '/s';
    if (p.Waiting) s += ' — ' + t('waiting');
    if (p.Stage === 'error') s += ': ' + err(p.Error);
    msg('progText', s, p.Stage === 'error' ? 'err' : p.Stage === 'done' ? 'good' : '');
    if (final) refresh(); else showGame();
  },
  playResult(code) { if (code && code !== 'running') msg('playMsg', err(code), 'err'); },
  game(d) { running = d.running; showGame(); },
  gameExited(d) {
    running = false; refresh();
    if (d.crashed) notice(t('crashed'));
    if (d.askRating) { rating = 0; stars(); msg('rateMsg', ''); $('rateText').value = ''; $('pan-rate').hidden = false; }
  },
  checked(d) {
    check = d; offline(null);
    $('who').textContent = d.nick || '';
    $('keyShow').textContent = d.key || '—';
    showGame();
    if (!d.nick && $('scr-main').classList.contains('on')) nickScreen();
  },
  bgChecked(d) { check = d; showGame(); },
  bgUpdate(d) { notice(t('bgUpdate', d.version)); },
  launcherUpdated(d) { notice(t('launcherUpdated', d.version)); },
  lang(d) { lang = d.lang; applyLang(); },
  winState(d) { $('maxBtn').innerHTML = d.max ? '&#10697;' : '&#9633;'; }
};

// title bar
document.querySelectorAll('.win').forEach(b => b.onclick = async () => on.winState(await cmd('win', { a: b.dataset.win })));
$('drag').onmousedown = e => { if (e.button === 0) cmd('win', { a: 'drag' }); };
$('drag').ondblclick = () => cmd('win', { a: 'max' }).then(on.winState);

// panels
document.querySelectorAll('.closePanel').forEach(b => b.onclick = () => b.closest('.panel').hidden = true);
$('openSet').onclick = () => { $('pan-set').hidden = false; $('pan-bug').hidden = true; dirInfo(); };
$('openBug').onclick = () => { $('pan-bug').hidden = false; $('pan-set').hidden = true; msg('bugMsg', ''); };

// settings
$('lang').onchange = async () => { await cmd('setLang', { lang: $('lang').value }); lang = $('lang').value; applyLang(); };
for (const k of ['tray', 'background', 'liveBg'])
  $('opt-' + k).onchange = () => {
    cmd('setOpt', { [k]: $('opt-' + k).checked });
    if (k === 'liveBg') document.body.classList.toggle('live', $('opt-liveBg').checked);
  };
async function dirInfo() {
  const r = await cmd('dirInfo');
  $('dir').textContent = r.dir;
  $('free').textContent = r.ok && r.free >= 0 ? t('free_space', size(r.free)) : '';
}
$('chooseDir').onclick = async () => {
  const r = await cmd('chooseDir');
  if (r.code) return msg('dirMsg', err(r.code), 'err');
  msg('dirMsg', r.ok && r.moved ? t('moved') : '');
  dirInfo(); refresh();
};
$('openFolder').onclick = () => cmd('openFolder');
$('uninstall').onclick = async () => {
  if (!confirm(t('confirmUninstall'))) return;
  const r = await cmd('uninstall');
  r.ok ? msg('dirMsg', t('freed', size(r.freed) || '0 MB'), 'good') : msg('dirMsg', err(r.code), 'err');
  dirInfo(); refresh();
};
$('copyKey').onclick = async () => { if (await cmd('copy', { text: $('keyShow').textContent })) notice(t('copied')); };
$('logout').onclick = async () => { await cmd('logout'); check = null; keyScreen(); };
$('quit').onclick = () => cmd('quit');

// bug report and support
$('bugSend').onclick = async () => {
  $('bugSend').disabled = true;
  const r = await cmd('bug', { text: $('bugText').value, logs: $('bugLogs').checked });
  $('bugSend').disabled = false;
  r.ok ? (msg('bugMsg', t('sent'), 'good'), $('bugText').value = '') : msg('bugMsg', err(r.code || 'error'), 'err');
};
$('support').onclick = e => { e.preventDefault(); cmd('event', { kind: 'support_open' }); cmd('open', { url: SUPPORT }); };

// rating after a session
function stars() {
  $('stars').innerHTML = '';
  for (let i = 1; i <= 5; i++) {
    const s = document.createElement('span');
    s.textContent = '★'; s.className = i <= rating ? 'on' : '';
    s.onclick = () => { rating = i; stars(); };
    $('stars').appendChild(s);
  }
}
$('rateSend').onclick = async () => {
  if (!rating) return;
  const r = await cmd('review', { stars: rating, text: $('rateText').value });
  r.ok ? (msg('rateMsg', t('sent'), 'good'), setTimeout(() => $('pan-rate').hidden = true, 1200)) : msg('rateMsg', err('error'), 'err');
};

start();
