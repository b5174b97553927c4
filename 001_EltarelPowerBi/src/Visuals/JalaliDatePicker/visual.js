// Eltarel Jalali date picker: a Power BI custom visual that filters a date column by Solar Hijri (Jalali) dates.
var powerbi = window.powerbi || (window.powerbi = {});
powerbi.visuals = powerbi.visuals || {};
powerbi.visuals.plugins = powerbi.visuals.plugins || {};

var JDP_MONTHS = ["فروردین", "اردیبهشت", "خرداد", "تیر", "مرداد", "شهریور", "مهر", "آبان", "آذر", "دی", "بهمن", "اسفند"];
var JDP_WEEKDAYS = ["شنبه", "یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنجشنبه", "جمعه"];
var JDP_WEEKDAY_HEADS = ["ش", "ی", "د", "س", "چ", "پ", "ج"];
// Years (Jalali) where the 33-year leap cycle restarts; the arithmetic below is valid from -61 to 3177.
var JDP_BREAKS = [-61, 9, 38, 199, 426, 686, 756, 818, 1111, 1181, 1210, 1635, 2060, 2097, 2192, 2262, 2324, 2394, 2456, 3178];
var JDP_LIGHT = { fontFamily: "IRANSansFaNum", accentColor: "#0F766E", surfaceColor: "#FFFFFF", textColor: "#111827", borderColor: "#E3E8EF" };
var JDP_DARK = { fontFamily: "IRANSansFaNum", accentColor: "#2DD4BF", surfaceColor: "#131C2E", textColor: "#F1F5F9", borderColor: "#243049" };

// A "day" below is a whole number of days since 1970-01-01 (Gregorian), so days can be compared and counted.
function jdpDiv(a, b) { return Math.trunc(a / b); }
function jdpMod(a, b) { return a - Math.trunc(a / b) * b; }

function gregorianToDay(y, m, d) {
    var date = new Date(0);
    date.setUTCFullYear(y, m - 1, d);
    return Math.round(date.getTime() / 86400000);
}

function dayToGregorian(day) {
    var date = new Date(day * 86400000);
    return { y: date.getUTCFullYear(), m: date.getUTCMonth() + 1, d: date.getUTCDate() };
}

// Gregorian year of the Jalali year, the day of March its 1 Farvardin falls on, and whether it is a leap year.
function jalaliYear(jy) {
    var gy = jy + 621, leapCount = -14, start = JDP_BREAKS[0], jump = 0, i, n, gregorianLeaps, leap;
    for (i = 1; i < JDP_BREAKS.length; i++) {
        jump = JDP_BREAKS[i] - start;
        if (jy < JDP_BREAKS[i]) break;
        leapCount += jdpDiv(jump, 33) * 8 + jdpDiv(jdpMod(jump, 33), 4);
        start = JDP_BREAKS[i];
    }
    n = jy - start;
    leapCount += jdpDiv(n, 33) * 8 + jdpDiv(jdpMod(n, 33) + 3, 4);
    if (jdpMod(jump, 33) === 4 && jump - n === 4) leapCount++;
    gregorianLeaps = jdpDiv(gy, 4) - jdpDiv((jdpDiv(gy, 100) + 1) * 3, 4) - 150;
    if (jump - n < 6) n = n - jump + jdpDiv(jump + 4, 33) * 33;
    leap = jdpMod(jdpMod(n + 1, 33) - 1, 4);
    return { gy: gy, march: 20 + leapCount - gregorianLeaps, leap: leap === 0 };
}

function jalaliMonthLength(jy, jm) {
    return jm <= 6 ? 31 : jm <= 11 ? 30 : jalaliYear(jy).leap ? 30 : 29;
}

function jalaliToDay(jy, jm, jd) {
    var year = jalaliYear(jy);
    return gregorianToDay(year.gy, 3, year.march) + (jm <= 7 ? (jm - 1) * 31 : 186 + (jm - 7) * 30) + jd - 1;
}

function dayToJalali(day) {
    var jy = dayToGregorian(day).y - 621, k = day - jalaliToDay(jy, 1, 1);
    if (k < 0) {
        jy--;
        k = day - jalaliToDay(jy, 1, 1);
    }
    return k < 186 ? { y: jy, m: 1 + Math.floor(k / 31), d: 1 + k % 31 } : { y: jy, m: 7 + Math.floor((k - 186) / 30), d: 1 + (k - 186) % 30 };
}

// Column of the day in a week that starts on Saturday (0) and ends on Friday (6); 1970-01-01 was a Thursday.
function jdpWeekday(day) { return ((day + 5) % 7 + 7) % 7; }

function jdpLatinDigits(text) {
    return String(text).replace(/[۰-۹]/g, function (c) { return String(c.charCodeAt(0) - 0x6F0); })
        .replace(/[٠-٩]/g, function (c) { return String(c.charCodeAt(0) - 0x660); });
}

function jdpPad(n) { return n < 10 ? "0" + n : String(n); }

// A bound value (Date, ISO text or milliseconds) as a day, read in local time as the host supplies dates.
function jdpValueToDay(value) {
    if (value === null || value === undefined || value === "") return null;
    var match = typeof value === "string" && /^(\d{4})-(\d{2})-(\d{2})$/.exec(value);
    if (match) return gregorianToDay(+match[1], +match[2], +match[3]);
    var date = value instanceof Date ? value : new Date(value);
    return isNaN(date.getTime()) ? null : gregorianToDay(date.getFullYear(), date.getMonth() + 1, date.getDate());
}

// Local midnight of the day, as the ISO text the advanced filter compares against.
function jdpDayToIso(day) {
    var g = dayToGregorian(day);
    return new Date(g.y, g.m - 1, g.d).toJSON();
}

// Up to eight digits of a YYYY/MM/DD mask; a separator typed after a one-digit month or day pads it with a zero.
function jdpMaskDigits(text) {
    var raw = jdpLatinDigits(text), out = "", i, c;
    for (i = 0; i < raw.length && out.length < 8; i++) {
        c = raw.charAt(i);
        if (c >= "0" && c <= "9") out += c;
        else if (out.length === 5 || out.length === 7) out = out.slice(0, -1) + "0" + out.slice(-1);
    }
    return out;
}

function jdpParseDigits(digits) {
    if (digits.length === 7) digits = digits.slice(0, 6) + "0" + digits.slice(6);
    if (digits.length !== 8) return null;
    var y = +digits.slice(0, 4), m = +digits.slice(4, 6), d = +digits.slice(6, 8);
    return y >= 1000 && m >= 1 && m <= 12 && d >= 1 && d <= jalaliMonthLength(y, m) ? jalaliToDay(y, m, d) : null;
}

function jdpText(value, fallback) {
    return typeof value === "string" && value.trim() ? value.trim() : fallback;
}

function jdpColor(value, fallback) {
    if (value && value.solid) value = value.solid.color;
    return typeof value === "string" && /^#([0-9a-f]{3}|[0-9a-f]{6}|[0-9a-f]{8})$/i.test(value.trim()) ? value.trim() : fallback;
}

function jdpAlpha(hex, alpha) {
    var h = hex.slice(1);
    if (h.length === 3) h = h.charAt(0) + h.charAt(0) + h.charAt(1) + h.charAt(1) + h.charAt(2) + h.charAt(2);
    return "rgba(" + parseInt(h.slice(0, 2), 16) + "," + parseInt(h.slice(2, 4), 16) + "," + parseInt(h.slice(4, 6), 16) + "," + alpha + ")";
}

function jdpReadSettings(dataView) {
    var o = (dataView && dataView.metadata && dataView.metadata.objects && dataView.metadata.objects.picker) || {};
    var mode = String(o.mode || "range").toLowerCase(), dark = o.dark === true, base = dark ? JDP_DARK : JDP_LIGHT;
    return {
        mode: mode === "single" || mode === "input" ? mode : "range",
        fontFamily: jdpText(o.fontFamily, base.fontFamily).replace(/["';{}<>\\]/g, ""),
        accentColor: jdpColor(o.accentColor, base.accentColor),
        surfaceColor: jdpColor(o.surfaceColor, base.surfaceColor),
        textColor: jdpColor(o.textColor, base.textColor),
        borderColor: jdpColor(o.borderColor, base.borderColor),
        persianDigits: o.persianDigits !== false,
        dark: dark
    };
}

function jdpElement(tag, className, text) {
    var node = document.createElement(tag);
    if (className) node.className = className;
    if (text !== undefined) node.textContent = text;
    return node;
}

function jdpButton(text, className, title, onClick) {
    var node = jdpElement("button", className, text);
    node.type = "button";
    if (title) node.title = title;
    node.addEventListener("click", onClick);
    return node;
}

class Visual {
    constructor(options) {
        this.host = options.host;
        this.root = jdpElement("div", "jdp");
        this.root.dir = "rtl";
        options.element.appendChild(this.root);
        this.settings = jdpReadSettings(null);
        this.target = null;
        this.bounds = null;
        this.from = null;
        this.to = null;
        this.active = "from";
        this.applied = false;
        this.filterKey = "";
        this.view = null;
        this.lastKey = "";
    }

    update(options) {
        var dataView = options && options.dataViews && options.dataViews[0];
        var category = dataView && dataView.categorical && dataView.categorical.categories && dataView.categorical.categories[0];
        var queryName = category && category.source && category.source.queryName, dot = queryName ? queryName.indexOf(".") : -1;
        this.settings = jdpReadSettings(dataView);
        this.target = dot > 0 ? { table: queryName.slice(0, dot), column: queryName.slice(dot + 1) } : null;
        this.bounds = null;
        (category && category.values || []).forEach(function (value) {
            var day = jdpValueToDay(value);
            if (day === null) return;
            if (!this.bounds) this.bounds = { min: day, max: day };
            this.bounds.min = Math.min(this.bounds.min, day);
            this.bounds.max = Math.max(this.bounds.max, day);
        }, this);
        this.restore(options && options.jsonFilters);
        if (!this.view) {
            var today = jdpValueToDay(new Date());
            var day = this.from !== null ? this.from : !this.bounds || (today >= this.bounds.min && today <= this.bounds.max) ? today : this.bounds.max;
            this.showMonthOf(day);
        }
        var key = JSON.stringify([this.settings, this.target, this.bounds, this.from, this.to, this.view]);
        if (key !== this.lastKey) this.render();
    }

    // Shows a filter the host reports for the first time (a saved report, a bookmark, or the echo of
    // this visual's own), or forgets one removed elsewhere; an unchanged one leaves a half-picked range alone.
    restore(filters) {
        var filter = (filters || []).filter(function (f) { return f && f.conditions && f.conditions.length; })[0];
        var key = filter ? JSON.stringify(filter.conditions) : "";
        if (key === this.filterKey) return;
        this.filterKey = key;
        if (!filter) {
            if (this.applied) {
                this.from = this.to = null;
                this.applied = false;
            }
            return;
        }
        var from = null, to = null;
        filter.conditions.forEach(function (condition) {
            var day = jdpValueToDay(condition.value);
            if (day === null) return;
            if (condition.operator === "GreaterThanOrEqual") from = day;
            else if (condition.operator === "GreaterThan") from = day + 1;
            else if (condition.operator === "LessThan") to = day - 1;
            else if (condition.operator === "LessThanOrEqual") to = day;
        });
        if (from === null || to === null) return;
        if (from !== this.from) this.showMonthOf(from);
        this.from = from;
        this.to = to;
        this.applied = true;
    }

    apply() {
        if (!this.target || this.from === null || this.to === null || !this.host || !this.host.applyJsonFilter) return;
        this.host.applyJsonFilter({
            $schema: "http://powerbi.com/product/schema#advanced",
            target: this.target,
            filterType: 0,
            logicalOperator: "And",
            conditions: [
                { operator: "GreaterThanOrEqual", value: jdpDayToIso(this.from) },
                { operator: "LessThan", value: jdpDayToIso(this.to + 1) }
            ]
        }, "general", "filter", 0);
        this.applied = true;
    }

    clear() {
        this.from = this.to = null;
        this.active = "from";
        if (this.host && this.host.applyJsonFilter) this.host.applyJsonFilter(null, "general", "filter", 1);
        this.applied = false;
        this.render();
    }

    // Range mode: the first pick starts a new range, the second closes it (either order) and applies it.
    pick(day) {
        if (this.settings.mode !== "range") {
            this.from = this.to = day;
            this.apply();
        } else if (this.active === "to" && this.from !== null) {
            this.to = Math.max(day, this.from);
            this.from = Math.min(day, this.from);
            this.active = "from";
            this.apply();
        } else {
            this.from = day;
            this.to = null;
            this.active = "to";
        }
        this.render();
    }

    showMonthOf(day) {
        var j = dayToJalali(day);
        this.view = { y: j.y, m: j.m };
    }

    moveMonth(step) {
        var index = this.view.y * 12 + this.view.m - 1 + step;
        this.view = { y: Math.floor(index / 12), m: index % 12 + 1 };
        this.render();
    }

    num(value) {
        var text = String(value);
        return this.settings.persianDigits ? text.replace(/[0-9]/g, function (c) { return "۰۱۲۳۴۵۶۷۸۹".charAt(+c); }) : text;
    }

    formatDay(day) {
        var j = dayToJalali(day);
        return this.num(j.y + "/" + jdpPad(j.m) + "/" + jdpPad(j.d));
    }

    longDay(day) {
        var j = dayToJalali(day);
        return JDP_WEEKDAYS[jdpWeekday(day)] + " " + this.num(j.d) + " " + JDP_MONTHS[j.m - 1] + " " + this.num(j.y);
    }

    render() {
        var s = this.settings, style = this.root.style;
        this.lastKey = JSON.stringify([s, this.target, this.bounds, this.from, this.to, this.view]);
        this.root.className = "jdp jdp-mode-" + s.mode + (s.dark ? " jdp-dark" : "");
        style.setProperty("--jdp-font", "\"" + s.fontFamily + "\", Tahoma, sans-serif");
        style.setProperty("--jdp-accent", s.accentColor);
        style.setProperty("--jdp-surface", s.surfaceColor);
        style.setProperty("--jdp-text", s.textColor);
        style.setProperty("--jdp-border", s.borderColor);
        style.setProperty("--jdp-soft", jdpAlpha(s.accentColor, 0.18));
        style.setProperty("--jdp-muted", jdpAlpha(s.textColor, 0.45));
        style.setProperty("--jdp-hover", jdpAlpha(s.textColor, 0.08));
        this.root.textContent = "";
        if (!this.target) {
            this.root.appendChild(jdpElement("div", "jdp-empty", "برای فیلتر کردن، یک ستون تاریخ را در بخش Date قرار دهید."));
            return;
        }
        if (s.mode === "input") {
            this.root.appendChild(this.field("تاریخ", this.from, "from"));
            this.root.appendChild(jdpElement("div", "jdp-note", this.from !== null ? this.longDay(this.from) : "تاریخ را به شکل " + this.formatDay(jdpValueToDay(new Date())) + " بنویسید."));
        } else {
            if (s.mode === "range") {
                var fields = jdpElement("div", "jdp-fields");
                fields.appendChild(this.field("از", this.from, "from"));
                fields.appendChild(this.field("تا", this.to, "to"));
                this.root.appendChild(fields);
            }
            this.root.appendChild(this.calendar());
        }
        var footer = jdpElement("div", "jdp-footer");
        if (s.mode === "single") footer.appendChild(jdpElement("span", "jdp-note", this.from !== null ? this.longDay(this.from) : ""));
        footer.appendChild(jdpButton("پاک کردن", "jdp-clear", "حذف فیلتر", this.clear.bind(this)));
        this.root.appendChild(footer);
    }

    // A masked YYYY/MM/DD box that takes Persian, Arabic-Indic or Latin digits.
    field(label, day, end) {
        var self = this, box = jdpElement("label", "jdp-field" + (this.settings.mode === "range" && this.active === end ? " jdp-active" : ""));
        var input = jdpElement("input", "jdp-input");
        input.type = "text";
        input.dir = "ltr";
        input.inputMode = "numeric";
        input.placeholder = this.formatDay(jdpValueToDay(new Date()));
        input.value = day !== null ? this.formatDay(day) : "";
        box.appendChild(jdpElement("span", "jdp-label", label));
        box.appendChild(input);
        input.addEventListener("focus", function () {
            if (self.settings.mode !== "range" || self.active === end) return;
            self.active = end;
            box.parentNode.querySelectorAll(".jdp-field").forEach(function (f) { f.classList.toggle("jdp-active", f === box); });
        });
        input.addEventListener("input", function () {
            var digits = jdpMaskDigits(input.value);
            input.value = self.num(digits.slice(0, 4) + (digits.length > 4 ? "/" + digits.slice(4, 6) : "") + (digits.length > 6 ? "/" + digits.slice(6) : ""));
            input.setSelectionRange(input.value.length, input.value.length);
            input.classList.remove("jdp-invalid");
            if (digits.length === 8) commit(digits);
        });
        input.addEventListener("keydown", function (event) {
            if (event.key === "Enter") commit(jdpMaskDigits(input.value));
        });
        function commit(digits) {
            var picked = jdpParseDigits(digits);
            if (picked === null) {
                input.classList.add("jdp-invalid");
                return;
            }
            if (self.settings.mode !== "range") self.from = self.to = picked;
            else if (end === "from") self.from = picked;
            else self.to = picked;
            self.active = end === "from" ? "to" : "from";
            if (self.from !== null && self.to !== null) {
                if (self.to < self.from) {
                    var swap = self.from;
                    self.from = self.to;
                    self.to = swap;
                }
                self.apply();
            }
            self.showMonthOf(picked);
            self.render();
        }
        return box;
    }

    calendar() {
        var self = this, y = this.view.y, m = this.view.m, first = jalaliToDay(y, m, 1), length = jalaliMonthLength(y, m);
        var today = jdpValueToDay(new Date()), box = jdpElement("div", "jdp-calendar"), head = jdpElement("div", "jdp-head");
        var grid = jdpElement("div", "jdp-grid"), i, day, names;
        // In a right-to-left row the first button sits on the right, so "previous" comes first.
        head.appendChild(jdpButton("»", "jdp-nav", "سال قبل", function () { self.moveMonth(-12); }));
        head.appendChild(jdpButton("›", "jdp-nav", "ماه قبل", function () { self.moveMonth(-1); }));
        head.appendChild(jdpElement("div", "jdp-title", JDP_MONTHS[m - 1] + " " + this.num(y)));
        head.appendChild(jdpButton("‹", "jdp-nav", "ماه بعد", function () { self.moveMonth(1); }));
        head.appendChild(jdpButton("«", "jdp-nav", "سال بعد", function () { self.moveMonth(12); }));
        JDP_WEEKDAY_HEADS.forEach(function (name, index) { grid.appendChild(jdpElement("div", "jdp-weekday", name)).title = JDP_WEEKDAYS[index]; });
        for (i = jdpWeekday(first); i > 0; i--) grid.appendChild(jdpElement("div", "jdp-blank"));
        for (i = 0; i < length; i++) {
            day = first + i;
            names = "jdp-day";
            if (day === this.from || day === this.to) names += " jdp-selected";
            else if (this.from !== null && this.to !== null && day > this.from && day < this.to) names += " jdp-between";
            if (day === today) names += " jdp-today";
            if (jdpWeekday(day) === 6) names += " jdp-friday";
            if (this.bounds && (day < this.bounds.min || day > this.bounds.max)) names += " jdp-outside";
            grid.appendChild(jdpButton(this.num(i + 1), names, this.longDay(day), this.pick.bind(this, day)));
        }
        box.appendChild(head);
        box.appendChild(grid);
        return box;
    }
}

powerbi.visuals.plugins["__GUID__"] = {
    name: "__GUID__",
    displayName: "Eltarel Jalali Date Picker",
    class: "Visual",
    apiVersion: "__API__",
    create: function (options) { return new Visual(options); },
    custom: true
};
