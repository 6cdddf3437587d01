// The shelf page's script. Taps, long presses and scrolls on the page go to the app as JSON-RPC
// calls through jsBridge.invokeAction ({method, params, id}, as ShelfPageContentView reads them);
// the app updates items and sections and answers callbacks through the functions below.
var ValroVan = (function () {
    var lastCallId = 0;
    var callbacks = {};
    var longPressTimer = null;
    var longPressed = false;
    var lastScroll = 0;
    var headerVisible = true;

    function call(method, params, callback) {
        var rpc = { method: method, params: (params || []).map(String), id: ++lastCallId };
        if (callback) {
            rpc.callbackFn = 'ValroVan.invokeAppCallback';
            callbacks[rpc.id] = callback;
        }
        jsBridge.invokeAction(JSON.stringify(rpc));
    }

    function invokeAppCallback(id, result, error) {
        var callback = callbacks[id];
        delete callbacks[id];
        if (callback) callback(result, error);
    }

    function forEachItemBox(itemId, action) {
        document.querySelectorAll('[data-itemid]').forEach(function (box) {
            if (box.getAttribute('data-itemid') === itemId) action(box);
        });
    }

    function updateItemDisplay(itemId, status, actionLabel, coverImage) {
        forEachItemBox(itemId, function (box) {
            var inProgress = status.indexOf('OperationInProgress') === 0;
            box.setAttribute('data-status', status);
            box.querySelectorAll('.item-progress-bar').forEach(function (bar) {
                bar.classList.toggle('hidden', !inProgress);
            });
            box.querySelectorAll('.item-actions .btn').forEach(function (button) {
                button.textContent = actionLabel || '';
                button.classList.toggle('btn-success', status === 'Readable');
                button.classList.toggle('btn-primary', status !== 'Readable');
            });
            if (coverImage) {
                box.querySelectorAll('.item-cover-image').forEach(function (cover) {
                    cover.style.backgroundImage = 'url(' + coverImage + ')';
                });
            }
        });
    }

    function updateItemProgressValue(itemId, progress) {
        forEachItemBox(itemId, function (box) {
            box.querySelectorAll('.progress-bar-value').forEach(function (value) {
                value.style.width = Math.round(progress * 100) + '%';
            });
        });
    }

    function updateSection(selector, html) {
        var section = document.querySelector(selector);
        if (section) section.outerHTML = html;
    }

    // The nearest element holding a link decides what a tap does.
    document.addEventListener('click', function (e) {
        if (longPressed) {
            longPressed = false;
            e.preventDefault();
            return;
        }
        for (var el = e.target; el && el.getAttribute; el = el.parentNode) {
            var link;
            if ((link = el.getAttribute('data-actionlink'))) {
                call('ActionLinkClicked', [link]);
            } else if ((link = el.getAttribute('data-detaillink'))) {
                call('DetailLinkClicked', [link]);
            } else if ((link = el.getAttribute('data-pagelink'))) {
                call('PageLinkClicked', [link]);
            } else if ((link = el.getAttribute('data-externallink'))) {
                call('OpenExternalUrl', [link, el.getAttribute('data-externallink-openinbrowser') === 'true']);
            } else if (el.tagName === 'A' && /^https?:/.test(el.getAttribute('href') || '')) {
                call('OpenExternalUrl', [el.getAttribute('href'), el.getAttribute('target') === '_blank']);
            } else {
                continue;
            }
            e.preventDefault();
            return;
        }
    });

    // Holding an item for the body's data-long-press-delay opens its actions menu.
    function startPress(e) {
        var box = e.target.closest ? e.target.closest('[data-itemid]') : null;
        if (!box) return;
        var delay = parseInt(document.body.getAttribute('data-long-press-delay'), 10) || 700;
        longPressTimer = setTimeout(function () {
            longPressed = true;
            call('OpenItemMenu', [box.getAttribute('data-itemid')]);
        }, delay);
    }

    function endPress() {
        clearTimeout(longPressTimer);
    }

    document.addEventListener('touchstart', startPress);
    document.addEventListener('mousedown', startPress);
    ['touchend', 'touchmove', 'touchcancel', 'mouseup'].forEach(function (name) {
        document.addEventListener(name, endPress);
    });
    document.addEventListener('contextmenu', function (e) {
        if (e.target.closest && e.target.closest('[data-itemid]')) e.preventDefault();
    });

    // The app keeps the scroll position; scrolling down hides the header, scrolling up shows it.
    window.addEventListener('scroll', function () {
        var y = Math.max(0, Math.round(window.scrollY));
        var show = y < lastScroll || y < 50;
        endPress();
        call('Scrolled', [y]);
        if (show !== headerVisible) {
            headerVisible = show;
            call('SetHeaderVisibility', [show]);
        }
        lastScroll = y;
    });

    window.addEventListener('load', function () {
        call('WindowLoad');
    });

    return {
        updateItemDisplay: updateItemDisplay,
        updateItemProgressValue: updateItemProgressValue,
        updateSection: updateSection,
        invokeAppCallback: invokeAppCallback,
        openExternalUrl: function (url, openInBrowser) { call('OpenExternalUrl', [url, openInBrowser === true]); },
        redeemCouponCode: function () { call('RedeemCouponCode'); },
        startSubscription: function (productId) { call('startSubscription', [productId]); },
        displayAboutScreen: function () { call('DisplayAboutScreen'); },
        checkForLibraryUpdates: function () { call('CheckForLibraryUpdates'); },
        updateAllLibrary: function () { call('UpdateAllLibrary'); },
        getProductCover: function (itemId, callback) { call('GetProductCover', [itemId], callback); }
    };
})();

// The cards section's slider: its slides sit side by side in a scroller (shelfpage.css); with
// autoplay the next slide scrolls in after each delay, and the last one returns to the first.
function Swiper(selector, options) {
    var wrapper = document.querySelector(selector + ' .swiper-wrapper');
    if (!wrapper || !options.autoplay) return;
    setInterval(function () {
        var next = wrapper.scrollLeft + wrapper.clientWidth;
        wrapper.scrollTo({ left: next >= wrapper.scrollWidth ? 0 : next, behavior: 'smooth' });
    }, options.autoplay.delay);
}
