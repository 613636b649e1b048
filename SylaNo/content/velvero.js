// Общая часть страниц обоев: то, что движок вызывает (velveroConfig/Data/Screens/State),
// палитра, уровень качества, блоки мониторов, пауза, часы и отчёт о тормозящих кадрах.
// Тема вызывает VELVERO.theme({palettes:[id…], build(i, main) → элемент, config(), data(d), frame(блок, i, t)}).
(function () {
  var V = window.VELVERO = { config: {}, data: null, screens: null, state: {}, level: 'light', still: false, blocks: [], main: 0 };
  var path = decodeURIComponent(location.pathname).split('/');
  V.id = path[path.length - 2] || '';          // id темы = имя её папки
  var T = {};

  // Сообщение движку — строка JSON; в обычном браузере просто ничего.
  V.post = function (o) { if (window.chrome && chrome.webview) chrome.webview.postMessage(JSON.stringify(o)); };

  // Настройка темы (themeOptions.<тема>.<id>, у поэкранной — ещё .<монитор>).
  V.opt = function (id, i, def) {
    var o = V.config.themeOptions && V.config.themeOptions[V.id], v = o && o[id];
    if (v && typeof v === 'object') v = v[String(i)];
    return typeof v === 'string' ? v : def;
  };

  // Рисовать ли монитор i: не скрыты, не заблокированы, не пауза всего и не этого монитора, есть анимация.
  V.running = function (i) {
    var s = V.state;
    if (V.still || s.hidden || s.locked || s.pauseAll) return false;
    return !(s.paused && s.paused.indexOf(i) >= 0);
  };

  function palette() {
    var v = (V.config.palettes && V.config.palettes[V.id]) || '', b = document.body, ids = T.palettes || [];
    b.style.removeProperty('--accent');
    if (ids.length && /^custom:#[0-9a-fA-F]{6}$/.test(v)) {
      b.setAttribute('data-palette', 'custom');
      b.style.setProperty('--accent', v.slice(7));
    } else b.setAttribute('data-palette', ids.indexOf(v) >= 0 ? v : (ids[0] || 'default'));
  }

  function classes() {
    var c = V.config, s = V.state, q = c.quality;
    // quality от движка — max/light/off; без него — по perfMode (0 без анимации, 1 лёгкое, 2 полная)
    if (q !== 'max' && q !== 'light' && q !== 'off') q = ['off', 'light', 'max'][c.perfMode] || 'light';
    V.level = q;
    V.still = q === 'off' || !!s.eco;
    var stop = s.hidden || s.locked || s.pauseAll;
    document.body.className = 'q-' + q + (c.lightMode ? ' light' : '') + (V.still ? ' still' : '') + (stop ? ' stopped' : '');
    V.blocks.forEach(function (b, i) { b.classList.toggle('paused', !V.running(i)); });
  }

  function layout() {
    var s = V.screens, ms = s && s.monitors && s.monitors.length ? s.monitors : [{ x: 0, y: 0, w: innerWidth, h: innerHeight, primary: true }];
    // Координаты — от окна обоев; если они в других пикселях, чем страница (масштаб Windows), приводим к её ширине.
    var right = 0;
    ms.forEach(function (m) { right = Math.max(right, m.x + m.w); });
    var k = right > 0 && innerWidth > 0 ? innerWidth / right : 1;
    var main = s && s.main >= 0 && s.main < ms.length ? s.main : Math.max(0, ms.findIndex(function (m) { return m.primary; }));
    var root = document.getElementById('screens');
    root.innerHTML = '';
    V.main = main;
    V.blocks = ms.map(function (m, i) {
      var b = T.build(i, i === main);
      b.classList.add('mon');
      if (i === main) b.classList.add('main');
      b.style.cssText += ';position:absolute;overflow:hidden;left:' + m.x * k + 'px;top:' + m.y * k + 'px;width:' + m.w * k + 'px;height:' + m.h * k + 'px';
      root.appendChild(b);
      return b;
    });
    tick();
  }

  function refresh() {
    classes();
    if (T.config) T.config();
    if (V.data && T.data) T.data(V.data, true);   // перерисовка без новой точки графика
    tick();
    loop.kick();
  }

  window.velveroConfig = function (cfg) { V.config = cfg || {}; palette(); refresh(); };
  window.velveroData = function (d) { V.data = d; if (T.data) T.data(d); };
  window.velveroScreens = function (s) { V.screens = s; layout(); refresh(); };
  window.velveroState = function (s) { V.state = s || {}; refresh(); };

  // Часы: [data-time] — ЧЧ:ММ, [data-date] — день недели и дата.
  var DAYS = ['воскресенье', 'понедельник', 'вторник', 'среда', 'четверг', 'пятница', 'суббота'];
  var MONTHS = ['января', 'февраля', 'марта', 'апреля', 'мая', 'июня', 'июля', 'августа', 'сентября', 'октября', 'ноября', 'декабря'];
  function tick() {
    var d = new Date(), t = ('0' + d.getHours()).slice(-2) + ':' + ('0' + d.getMinutes()).slice(-2);
    var ds = DAYS[d.getDay()] + ', ' + d.getDate() + ' ' + MONTHS[d.getMonth()];
    document.querySelectorAll('[data-time]').forEach(function (e) { if (e.textContent !== t) e.textContent = t; });
    document.querySelectorAll('[data-date]').forEach(function (e) { if (e.textContent !== ds) e.textContent = ds; });
  }
  setInterval(function () { if (!V.state.hidden && !V.state.locked) tick(); }, 1000);

  // Кадры: тема рисует только работающие мониторы; лёгкий уровень — не чаще ~30 к/с.
  // Частота кадров меряется за 5 с; ниже 20 — отчёт движку, не чаще раза в 10 с.
  var loop = { on: false, last: 0, n: 0, t0: 0, slowAt: -1e9 };
  function anyRunning() { return V.blocks.some(function (b, i) { return V.running(i); }); }
  function frame(t) {
    if (!anyRunning()) { loop.on = false; return; }
    requestAnimationFrame(frame);
    if (!loop.t0 || document.hidden) { loop.t0 = t; loop.n = 0; }
    loop.n++;
    if (t - loop.t0 >= 5000) {
      var fps = loop.n * 1000 / (t - loop.t0);
      if (fps < 20 && t - loop.slowAt >= 10000) { loop.slowAt = t; V.post({ k: 'slow', fps: Math.round(fps) }); }
      loop.t0 = t; loop.n = 0;
    }
    if (V.level !== 'max' && t - loop.last < 32) return;
    loop.last = t;
    if (T.frame) V.blocks.forEach(function (b, i) { if (V.running(i)) T.frame(b, i, t); });
  }
  loop.kick = function () { if (!loop.on && anyRunning()) { loop.on = true; loop.t0 = 0; requestAnimationFrame(frame); } };

  V.theme = function (t) {
    T = t;
    palette();
    layout();
    refresh();
    addEventListener('resize', function () { layout(); refresh(); });
  };
})();
