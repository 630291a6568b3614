/*
 * Generates the JavaScript snippets that are run inside the embedded TPV web page. The login
 * script posts the saved credentials through a hidden form built on the fly. The selection script
 * clicks the TPV link only when exactly one matches. The bridge script hooks Epson ePOS printing,
 * cash-drawer openings, a local scale WebSocket and the Escape key so they reach the Windows host
 * through WebView2 postMessage. C# values are embedded as JSON string literals, so quotes,
 * backslashes and line breaks in them are escaped rather than ending the literal.
 */
using System.Text;
using System.Text.Json;
using BrileVik.Windows.Models;

namespace BrileVik.Windows.Services;

/// <summary>
/// Each builder returns a fresh script string and keeps no state on the C# side; once the bridge
/// runs, its state lives on the page's window object.
/// </summary>
internal static class TpvBridgeScripts
{
    /// <summary>
    /// Returns a script that builds a form with fields acc, log, pas, redirect and nueva_sesion,
    /// attaches it and submits it by POST, so the browser navigates to the login response as a
    /// normal page load. Username goes into log and Password into pas; the other three fields are
    /// always the string '1'.
    /// </summary>
    public static string BuildAutoLoginScript(SavedLoginSettings settings)
    {
        // Null becomes an empty string before serializing, so a missing username is emitted as ""
        // rather than null. JSON string syntax is valid JavaScript, so a value like it's "x" comes
        // out double-quoted, with the inner quotes written as \".
        string JsString(string value) => JsonSerializer.Serialize(value ?? string.Empty);

        var builder = new StringBuilder();
        // Because the arrow function is called at once, const form and fields stay out of the
        // page's global scope, and running the script a second time does not fail on
        // redeclaration.
        builder.AppendLine("(() => {");
        builder.AppendLine("  const form = document.createElement('form');");
        builder.AppendLine("  form.method = 'POST';");
        // LoginAction is a relative path, so the browser resolves it against the URL of the page
        // the script runs in and posts to that page's server.
        builder.AppendLine($"  form.action = {JsString(TpvWebContract.LoginAction)};");
        builder.AppendLine("  const fields = {");
        builder.AppendLine("    acc: '1',");
        builder.AppendLine($"    log: {JsString(settings.Username)},");
        builder.AppendLine($"    pas: {JsString(settings.Password)},");
        builder.AppendLine("    redirect: '1',");
        builder.AppendLine("    nueva_sesion: '1'");
        builder.AppendLine("  };");
        // Object.keys keeps insertion order, so one hidden input per key is appended in the order
        // listed, each named after its key.
        builder.AppendLine("  Object.keys(fields).forEach((key) => {");
        builder.AppendLine("    const input = document.createElement('input');");
        builder.AppendLine("    input.type = 'hidden';");
        builder.AppendLine("    input.name = key;");
        builder.AppendLine("    input.value = fields[key];");
        builder.AppendLine("    form.appendChild(input);");
        builder.AppendLine("  });");
        // The form is attached to the document before submit() is called. This line assumes
        // document.body already exists, so running the script before the body is parsed throws
        // here.
        builder.AppendLine("  document.body.appendChild(form);");
        // Calling form.submit() does not fire the form's submit event, so page handlers listening
        // for it are not involved.
        builder.AppendLine("  form.submit();");
        builder.AppendLine("})();");
        return builder.ToString();
    }

    /// <summary>
    /// Returns a script whose completion value depends on how many elements match
    /// SingleTpvLinkSelector: 'opened' after clicking the link when exactly one matches, 'multiple'
    /// when more than one matches, and 'none' when nothing matches.
    /// </summary>
    public static string BuildAutoSelectSingleTpvScript()
    {
        // The selector is JSON-serialized so that it lands in the script as a quoted string
        // argument to querySelectorAll.
        var selector = JsonSerializer.Serialize(TpvWebContract.SingleTpvLinkSelector);
        // The arrow function is the script's last expression statement, so its returned status
        // string becomes the value of the whole script for whatever evaluates it.
        return "(() => {\n" +
               $"  const links = Array.from(document.querySelectorAll({selector}));\n" +
               "  if (links.length === 1) {\n" +
               "    links[0].click();\n" +
               "    return 'opened';\n" +
               "  }\n" +
               "  return links.length > 1 ? 'multiple' : 'none';\n" +
               "})();";
    }

    public static string BuildInjectedBridgeScript()
    {
        return @"(() => {
  if (window.__brimedorNativeEposBridgeInstalled) {
    return;
  }

  window.__brimedorNativeEposBridgeInstalled = true;

  function hasWindowsHost() {
    return !!(window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function');
  }

  function postNativeMessage(message) {
    if (hasWindowsHost()) {
      window.chrome.webview.postMessage(message);
      return true;
    }

    return false;
  }

  function safeString(value, maxLength) {
    try {
      if (value === undefined) {
        return 'undefined';
      }
      if (value === null) {
        return 'null';
      }
      const text = typeof value === 'string' ? value : JSON.stringify(value);
      if (!maxLength || text.length <= maxLength) {
        return text;
      }
      return text.substring(0, maxLength) + '...';
    } catch (error) {
      try {
        return String(value);
      } catch (ignored) {
        return '[unstringifiable]';
      }
    }
  }

  function logBridge(level, area, message, data) {
    const payload = {
      level: level || 'info',
      area: area || 'Bridge',
      message: message || '',
      data: data || {},
      href: String(window.location && window.location.href || ''),
      readyState: String(document.readyState || '')
    };

    try {
      if (window.console && typeof window.console.log === 'function') {
        window.console.log('[BRIMEDOR TPV Online]', payload.area, payload.message, payload.data || {});
      }
    } catch (error) {
    }

    try {
      postNativeMessage({
        type: 'brimedor.debug.log',
        payload: payload
      });
    } catch (error) {
    }
  }

  function logBridgeError(area, message, error, data) {
    logBridge('error', area, message, Object.assign({}, data || {}, {
      error: error && (error.stack || error.message || String(error)) || ''
    }));
  }

  logBridge('info', 'Bridge', 'Bridge JS instalado', {
    hasWindowsHost: hasWindowsHost(),
    hasEpson: !!window.epson,
    hasAbrirCajon: typeof window.abrir_cajon === 'function'
  });

  function normalizeAddress(address) {
    if (!address) {
      return address;
    }

    let value = String(address).trim();
    if (value.indexOf('//') === 0) {
      value = 'http:' + value;
    }
    else if (value.indexOf('https://') === 0 && /\/cgi-bin\/epos\/service\.cgi/i.test(value)) {
      value = 'http://' + value.substring('https://'.length);
    }

    return value;
  }

  const pending = Object.create(null);
  const nativePending = Object.create(null);
  window.__brimedorLastEposAddress = window.__brimedorLastEposAddress || '';

  function sendNativeRequest(type, payload) {
    return new Promise(function (resolve, reject) {
      const requestId = 'brimedor_native_' + Date.now() + '_' + Math.random().toString(16).slice(2);
      nativePending[requestId] = { resolve: resolve, reject: reject };

      logBridge('info', 'NativeRequest', 'Enviando solicitud nativa', {
        type: type,
        requestId: requestId,
        payload: payload || {}
      });

      const sent = postNativeMessage({
        type: type,
        requestId: requestId,
        payload: payload || {}
      });

      if (!sent) {
        delete nativePending[requestId];
        logBridge('error', 'NativeRequest', 'Bridge nativo no disponible', { type: type, requestId: requestId });
        reject(new Error('Bridge nativo no disponible.'));
      }
    });
  }

  function NativeEposPrint(address) {
    this.address = normalizeAddress(address);
    if (this.address) {
      window.__brimedorLastEposAddress = this.address;
    }
    logBridge('info', 'EPOS', 'NativeEposPrint creado', {
      inputAddress: safeString(address, 250),
      normalizedAddress: this.address || '',
      lastAddress: window.__brimedorLastEposAddress || ''
    });
    this.enabled = false;
    this.interval = 3000;
    this.timeout = 300000;
    this.status = 0;
    this.battery = 0;
    this.drawerOpenLevel = 0;
    this.onreceive = null;
    this.onerror = null;
    this.onstatuschange = null;
    this.ononline = null;
    this.onoffline = null;
    this.onpoweroff = null;
    this.oncoverok = null;
    this.oncoveropen = null;
    this.onpaperok = null;
    this.onpaperend = null;
    this.onpapernearend = null;
    this.ondrawerclosed = null;
    this.ondraweropen = null;
    this.onbatterylow = null;
    this.onbatteryok = null;
    this.onbatterystatuschange = null;
    this.ASB_NO_RESPONSE = 1;
    this.ASB_PRINT_SUCCESS = 2;
    this.ASB_DRAWER_KICK = 4;
    this.ASB_BATTERY_OFFLINE = 4;
    this.ASB_OFF_LINE = 8;
    this.ASB_COVER_OPEN = 32;
    this.ASB_PAPER_FEED = 64;
    this.ASB_WAIT_ON_LINE = 256;
    this.ASB_PANEL_SWITCH = 512;
    this.ASB_MECHANICAL_ERR = 1024;
    this.ASB_AUTOCUTTER_ERR = 2048;
    this.ASB_UNRECOVER_ERR = 8192;
    this.ASB_AUTORECOVER_ERR = 16384;
    this.ASB_RECEIPT_NEAR_END = 131072;
    this.ASB_RECEIPT_END = 524288;
    this.ASB_BUZZER = 16777216;
    this.ASB_WAIT_REMOVE_LABEL = 16777216;
    this.ASB_NO_LABEL = 67108864;
    this.ASB_SPOOLER_IS_STOPPED = 2147483648;
    this.DRAWER_OPEN_LEVEL_LOW = 0;
    this.DRAWER_OPEN_LEVEL_HIGH = 1;
  }

  NativeEposPrint.prototype.open = function () {
    if (!this.enabled) {
      this.enabled = true;
      this.status = 0;
      this.battery = 0;
      this.send();
    }
  };

  NativeEposPrint.prototype.close = function () {
    this.enabled = false;
  };

  NativeEposPrint.prototype.getPrintJobStatus = function (printjobid) {
    this.send(undefined, printjobid);
  };

  NativeEposPrint.prototype.send = function (request, printjobid) {
    if (this.address) {
      window.__brimedorLastEposAddress = this.address;
    }

    const requestId = 'brimedor_epos_' + Date.now() + '_' + Math.random().toString(16).slice(2);
    logBridge('info', 'EPOS', 'send()', {
      requestId: requestId,
      address: this.address || '',
      requestLength: request ? String(request).length : 0,
      printjobid: printjobid || '',
      timeout: this.timeout || 15000
    });
    pending[requestId] = this;

    const sent = postNativeMessage({
      type: 'brimedor.epos.print',
      requestId: requestId,
      payload: {
        address: this.address,
        request: request || '',
        printJobId: printjobid || '',
        timeout: this.timeout || 15000
      }
    });

    if (!sent) {
      delete pending[requestId];
      if (typeof this.onerror === 'function') {
        this.onerror({ status: 0, responseText: 'Bridge nativo no disponible.' });
      }
    }
  };

  function installNativeEposOnObject(epsonObject) {
    if (!epsonObject || epsonObject.__brimedorNativeHooked || !hasWindowsHost()) {
      return epsonObject;
    }

    epsonObject.__brimedorNativeHooked = true;
    let originalEposPrint = epsonObject.ePOSPrint;

    try {
      Object.defineProperty(epsonObject, 'ePOSPrint', {
        configurable: true,
        enumerable: true,
        get: function () {
          return NativeEposPrint;
        },
        set: function (value) {
          originalEposPrint = value;
        }
      });

      Object.defineProperty(epsonObject, '__brimedorOriginalEposPrint', {
        configurable: true,
        enumerable: false,
        get: function () {
          return originalEposPrint;
        },
        set: function (value) {
          originalEposPrint = value;
        }
      });
    }
    catch (error) {
      epsonObject.ePOSPrint = NativeEposPrint;
    }

    return epsonObject;
  }

  let epsonValue = window.epson || {};
  installNativeEposOnObject(epsonValue);

  try {
    Object.defineProperty(window, 'epson', {
      configurable: true,
      enumerable: true,
      get: function () {
        return epsonValue;
      },
      set: function (value) {
        epsonValue = value || {};
        installNativeEposOnObject(epsonValue);
      }
    });
  } catch (error) {
  }

  window.epson = epsonValue;

  if (hasWindowsHost()) {
    window.chrome.webview.addEventListener('message', function (event) {
      const msg = event.data || {};
      if (!msg.requestId) {
        return;
      }

      if (msg.type === 'brimedor.epos.result') {
        logBridge(msg.ok ? 'info' : 'error', 'EPOS', 'Resultado nativo recibido', {
          requestId: msg.requestId || '',
          ok: !!msg.ok,
          error: msg.error || '',
          responseText: safeString(msg.responseText || '', 600)
        });
        const instance = pending[msg.requestId];
        if (!instance) {
          return;
        }

        delete pending[msg.requestId];

        if (msg.ok) {
          if (typeof instance.onreceive === 'function') {
            instance.onreceive(msg.payload || {
              success: false,
              code: 'UNKNOWN',
              status: 0,
              battery: 0,
              printjobid: ''
            });
          }
        }
        else if (typeof instance.onerror === 'function') {
          instance.onerror({
            status: msg.status || 0,
            responseText: msg.responseText || msg.error || 'Error EPOS nativo.'
          });
        }

        return;
      }

      if (msg.type === 'brimedor.native.result') {
        logBridge(msg.ok ? 'info' : 'error', 'NativeRequest', 'Resultado nativo recibido', {
          requestId: msg.requestId || '',
          ok: !!msg.ok,
          error: msg.error || '',
          responseText: safeString(msg.responseText || '', 600)
        });
        const pendingRequest = nativePending[msg.requestId];
        if (!pendingRequest) {
          return;
        }

        delete nativePending[msg.requestId];
        if (msg.ok) {
          pendingRequest.resolve(msg.payload || {});
        }
        else {
          pendingRequest.reject(new Error(msg.error || 'Error nativo.'));
        }
      }
    });
  }

  function firstCsvValue(value) {
    if (value === undefined || value === null) {
      return '';
    }

    const parts = String(value).split(',');
    for (let index = 0; index < parts.length; index++) {
      const item = String(parts[index] || '').trim();
      if (item) {
        return item;
      }
    }

    return '';
  }

  function getWindowStringValue(name, sourceWindow) {
    try {
      if (sourceWindow && sourceWindow[name] !== undefined && sourceWindow[name] !== null) {
        return String(sourceWindow[name]);
      }
    } catch (error) {
    }

    return '';
  }

  function getGlobalStringValue(name) {
    let value = getWindowStringValue(name, window);
    if (value) {
      return value;
    }

    try {
      if (window.parent && window.parent !== window) {
        value = getWindowStringValue(name, window.parent);
        if (value) {
          return value;
        }
      }
    } catch (error) {
    }

    return '';
  }

  function getFieldValue(name) {
    try {
      const byId = document.getElementById(name);
      if (byId && byId.value !== undefined) {
        return String(byId.value || '');
      }

      const byName = document.getElementsByName(name);
      if (byName && byName.length > 0 && byName[0].value !== undefined) {
        return String(byName[0].value || '');
      }
    } catch (error) {
    }

    try {
      if (window.parent && window.parent !== window && window.parent.document) {
        const parentById = window.parent.document.getElementById(name);
        if (parentById && parentById.value !== undefined) {
          return String(parentById.value || '');
        }

        const parentByName = window.parent.document.getElementsByName(name);
        if (parentByName && parentByName.length > 0 && parentByName[0].value !== undefined) {
          return String(parentByName[0].value || '');
        }
      }
    } catch (error) {
    }

    return '';
  }

  function buildAddressFromTpvTarget(target) {
    const printerTarget = firstCsvValue(target);
    if (!printerTarget) {
      return '';
    }

    if (typeof window.brimedorEscPosBuildAddress === 'function') {
      try {
        const deviceId = firstCsvValue(getFieldValue('epos_print_deviceid')) || 'local_printer';
        const timeout = firstCsvValue(getFieldValue('epos_print_timeout')) || '10000';
        const printJobId = 'brimedor_drawer_' + Date.now() + '_' + Math.random().toString(16).slice(2);
        const connection = window.brimedorEscPosBuildAddress(printerTarget, deviceId, timeout, printJobId);
        if (connection && connection.address) {
          return connection.address;
        }
      } catch (error) {
      }
    }

    if (/^usb(?::.*)?$/i.test(printerTarget)) {
      return 'usb://USB';
    }

    if (/^(bt|bluetooth):\/\//i.test(printerTarget)) {
      return printerTarget;
    }

    if (printerTarget.indexOf('.') === -1 && /^[0-9A-Fa-f:-]{12,17}$/.test(printerTarget)) {
      return 'bt://' + printerTarget;
    }

    return printerTarget;
  }

  function resolveCashDrawerAddress(address) {
    let targetAddress = firstCsvValue(address);
    if (targetAddress) {
      const normalized = normalizeAddress(targetAddress);
      logBridge('info', 'CashDrawer', 'Dirección cajón resuelta por argumento', { input: address || '', normalized: normalized || '' });
      return normalized;
    }

    targetAddress = firstCsvValue(window.__brimedorLastEposAddress);
    if (targetAddress) {
      const normalized = normalizeAddress(targetAddress);
      logBridge('info', 'CashDrawer', 'Dirección cajón resuelta por última ePOS', { normalized: normalized || '' });
      return normalized;
    }

    const fieldValue = getFieldValue('epos_print_ip');
    targetAddress = buildAddressFromTpvTarget(fieldValue);
    if (targetAddress) {
      const normalized = normalizeAddress(targetAddress);
      logBridge('info', 'CashDrawer', 'Dirección cajón resuelta por campo epos_print_ip', { fieldValue: fieldValue || '', normalized: normalized || '' });
      return normalized;
    }

    const globalValue = getGlobalStringValue('__tpv_epson_ip__');
    targetAddress = buildAddressFromTpvTarget(globalValue);
    if (targetAddress) {
      const normalized = normalizeAddress(targetAddress);
      logBridge('info', 'CashDrawer', 'Dirección cajón resuelta por __tpv_epson_ip__', { globalValue: globalValue || '', normalized: normalized || '' });
      return normalized;
    }

    logBridge('warn', 'CashDrawer', 'No se pudo resolver dirección ESC/POS para cajón; C# hará fallback si procede', {
      argument: address || '',
      lastEposAddress: window.__brimedorLastEposAddress || '',
      eposPrintIp: fieldValue || '',
      tpvEpsonIp: globalValue || ''
    });
    return '';
  }

  window.brimedorNative = window.brimedorNative || {};
  window.brimedorNative.openCashDrawer = function (address) {
    logBridge('info', 'CashDrawer', 'openCashDrawer invocado', { argument: address || '' });
    const targetAddress = resolveCashDrawerAddress(address);
    logBridge('info', 'CashDrawer', 'openCashDrawer enviará solicitud', { targetAddress: targetAddress || '' });
    return sendNativeRequest('brimedor.cashdrawer.open', {
      address: targetAddress || ''
    });
  };


  function isLegacyCashDrawerRequest(url) {
    if (!url) {
      return false;
    }

    const value = String(url);
    return /api_etiquetas_windows\.php/i.test(value) && /modoApi=abreCajon/i.test(value);
  }

  if (typeof window.XMLHttpRequest === 'function' && !window.XMLHttpRequest.__brimedorCashDrawerPatched) {
    const NativeXMLHttpRequest = window.XMLHttpRequest;
    const nativeOpen = NativeXMLHttpRequest.prototype.open;
    const nativeSend = NativeXMLHttpRequest.prototype.send;

    NativeXMLHttpRequest.prototype.open = function (method, url) {
      try {
        this.__brimedorCashDrawerRequest = isLegacyCashDrawerRequest(url);
        if (this.__brimedorCashDrawerRequest) {
          logBridge('info', 'CashDrawer', 'XHR legacy abreCajon detectado en open()', { method: method || '', url: safeString(url, 600) });
        }
      } catch (error) {
        this.__brimedorCashDrawerRequest = false;
        logBridgeError('CashDrawer', 'Error detectando XHR abreCajon', error);
      }

      return nativeOpen.apply(this, arguments);
    };

    NativeXMLHttpRequest.prototype.send = function () {
      if (this.__brimedorCashDrawerRequest && hasWindowsHost()) {
        logBridge('info', 'CashDrawer', 'XHR legacy abreCajon interceptado en send()', {});
        try {
          window.brimedorNative.openCashDrawer().catch(function (error) {
            logBridgeError('CashDrawer', 'openCashDrawer falló desde XHR legacy', error);
          });
        } catch (error) {
          logBridgeError('CashDrawer', 'Excepción invocando openCashDrawer desde XHR legacy', error);
        }
      }

      return nativeSend.apply(this, arguments);
    };

    window.XMLHttpRequest.__brimedorCashDrawerPatched = true;
    logBridge('info', 'CashDrawer', 'XMLHttpRequest parcheado para abreCajon legacy', {});
  }

  if (typeof window.fetch === 'function' && !window.fetch.__brimedorCashDrawerPatched) {
    const nativeFetch = window.fetch;
    const patchedFetch = function (input, init) {
      try {
        const url = typeof input === 'string' ? input : input && input.url;
        if (isLegacyCashDrawerRequest(url) && hasWindowsHost()) {
          logBridge('info', 'CashDrawer', 'fetch legacy abreCajon interceptado', { url: safeString(url, 600) });
          window.brimedorNative.openCashDrawer().catch(function (error) {
            logBridgeError('CashDrawer', 'openCashDrawer falló desde fetch legacy', error);
          });
        }
      } catch (error) {
        logBridgeError('CashDrawer', 'Error en patch fetch abreCajon', error);
      }

      return nativeFetch.apply(this, arguments);
    };
    patchedFetch.__brimedorCashDrawerPatched = true;
    window.fetch = patchedFetch;
    logBridge('info', 'CashDrawer', 'fetch parcheado para abreCajon legacy', {});
  }

  let originalAbrirCajon = null;

  function abrirCajonBrimedorCompatible() {
    logBridge('info', 'CashDrawer', 'abrir_cajon() interceptado', {
      impresionBotones: getGlobalStringValue('__impresion_botones__'),
      tpvId: getGlobalStringValue('__tpv_id__'),
      lastEposAddress: window.__brimedorLastEposAddress || '',
      eposPrintIp: getFieldValue('epos_print_ip'),
      tpvEpsonIp: getGlobalStringValue('__tpv_epson_ip__')
    });

    if (hasWindowsHost()) {
      return window.brimedorNative.openCashDrawer();
    }

    if (typeof originalAbrirCajon === 'function' && originalAbrirCajon !== abrirCajonBrimedorCompatible) {
      return originalAbrirCajon.apply(window, arguments);
    }

    return false;
  }
  abrirCajonBrimedorCompatible.__brimedorCashDrawerWrapper = true;

  function installAbrirCajonHook(reason) {
    try {
      const descriptor = Object.getOwnPropertyDescriptor(window, 'abrir_cajon');
      const current = window.abrir_cajon;

      if (current === abrirCajonBrimedorCompatible || (current && current.__brimedorCashDrawerWrapper)) {
        logBridge('info', 'CashDrawer', 'Hook abrir_cajon ya activo', { reason: reason || '', descriptor: descriptor ? descriptor.configurable : 'none' });
        return;
      }

      if (typeof current === 'function') {
        originalAbrirCajon = current;
      }

      Object.defineProperty(window, 'abrir_cajon', {
        configurable: true,
        enumerable: true,
        get: function () {
          return abrirCajonBrimedorCompatible;
        },
        set: function (value) {
          if (value && value !== abrirCajonBrimedorCompatible && !value.__brimedorCashDrawerWrapper) {
            originalAbrirCajon = value;
            logBridge('info', 'CashDrawer', 'Setter capturó nueva función abrir_cajon', {
              reason: reason || '',
              valueType: typeof value
            });
          }
        }
      });

      logBridge('info', 'CashDrawer', 'Hook abrir_cajon instalado', {
        reason: reason || '',
        previousType: typeof current,
        hadOriginal: typeof originalAbrirCajon === 'function'
      });
    } catch (error) {
      logBridgeError('CashDrawer', 'No se pudo instalar hook abrir_cajon con defineProperty', error, { reason: reason || '' });
      try {
        if (typeof window.abrir_cajon === 'function' && window.abrir_cajon !== abrirCajonBrimedorCompatible) {
          originalAbrirCajon = window.abrir_cajon;
        }
        window.abrir_cajon = abrirCajonBrimedorCompatible;
        logBridge('warn', 'CashDrawer', 'Hook abrir_cajon instalado por asignación directa', { reason: reason || '' });
      } catch (fallbackError) {
        logBridgeError('CashDrawer', 'No se pudo instalar hook abrir_cajon por fallback', fallbackError, { reason: reason || '' });
      }
    }
  }

  function logCashDrawerState(reason) {
    let descriptorInfo = 'none';
    try {
      const descriptor = Object.getOwnPropertyDescriptor(window, 'abrir_cajon');
      descriptorInfo = descriptor ? {
        configurable: descriptor.configurable,
        enumerable: descriptor.enumerable,
        hasGetter: typeof descriptor.get === 'function',
        hasSetter: typeof descriptor.set === 'function',
        valueType: typeof descriptor.value
      } : 'none';
    } catch (error) {
      descriptorInfo = 'error: ' + (error && error.message || String(error));
    }

    logBridge('info', 'CashDrawer', 'Estado hook abrir_cajon', {
      reason: reason || '',
      abrirCajonType: typeof window.abrir_cajon,
      abrirCajonIsWrapper: !!(window.abrir_cajon && window.abrir_cajon.__brimedorCashDrawerWrapper),
      hasOriginal: typeof originalAbrirCajon === 'function',
      descriptor: descriptorInfo,
      impresionBotones: getGlobalStringValue('__impresion_botones__'),
      tpvEpsonIp: getGlobalStringValue('__tpv_epson_ip__'),
      eposPrintIp: getFieldValue('epos_print_ip'),
      lastEposAddress: window.__brimedorLastEposAddress || ''
    });
  }

  installAbrirCajonHook('initial');
  logCashDrawerState('initial');

  [0, 500, 1500, 3500, 7000].forEach(function (delay) {
    window.setTimeout(function () {
      installAbrirCajonHook('timeout_' + delay);
      logCashDrawerState('timeout_' + delay);
    }, delay);
  });

  window.addEventListener('DOMContentLoaded', function () {
    installAbrirCajonHook('DOMContentLoaded');
    logCashDrawerState('DOMContentLoaded');
  }, true);

  window.addEventListener('load', function () {
    installAbrirCajonHook('load');
    logCashDrawerState('load');
  }, true);

  if (typeof window.WebSocket === 'function' && !window.WebSocket.__brimedorScaleBridgePatched) {
    const NativeWebSocket = window.WebSocket;
    const PatchedWebSocket = function (url, protocols) {
      let targetUrl = url;
      if (typeof targetUrl === 'string' && /^ws:\/\/localhost:8075\/Echo/i.test(targetUrl)) {
        targetUrl = targetUrl.replace(/^ws:\/\/localhost:8075/i, 'ws://127.0.0.1:8075');
      }

      if (protocols !== undefined) {
        return new NativeWebSocket(targetUrl, protocols);
      }

      return new NativeWebSocket(targetUrl);
    };

    PatchedWebSocket.prototype = NativeWebSocket.prototype;
    Object.getOwnPropertyNames(NativeWebSocket).forEach(function (name) {
      try {
        PatchedWebSocket[name] = NativeWebSocket[name];
      } catch (error) {
      }
    });
    PatchedWebSocket.__brimedorScaleBridgePatched = true;
    window.WebSocket = PatchedWebSocket;
  }

  window.addEventListener('keydown', function (event) {
    if (event.key === 'Escape' || event.keyCode === 27) {
      postNativeMessage({
        type: 'brimedor.host.escape'
      });
    }
  }, true);
})();";
    }

}
