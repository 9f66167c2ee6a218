/* Stands in for the jQuery corner plugin for the JalmeVia web part: rounds element
   corners with CSS border-radius. Call form: $(sel).corner('10px tr bl') */
(function ($) {
    if (!$ || !$.fn) { return; }
    var props = { tl: 'border-top-left-radius', tr: 'border-top-right-radius',
                  bl: 'border-bottom-left-radius', br: 'border-bottom-right-radius' };
    var groups = { top: ['tl', 'tr'], bottom: ['bl', 'br'], left: ['tl', 'bl'], right: ['tr', 'br'] };

    $.fn.corner = function (options) {
        var tokens = String(options || '').toLowerCase().split(/\s+/);
        var radius = '10px', picked = {}, any = false, i, j, t, m;
        for (i = 0; i < tokens.length; i++) {
            t = tokens[i];
            if ((m = /^(\d+(?:\.\d+)?)(px)?$/.exec(t))) {
                radius = m[1] + 'px';
            } else if (props[t]) {
                picked[t] = any = true;
            } else if (groups[t]) {
                for (j = 0; j < groups[t].length; j++) { picked[groups[t][j]] = any = true; }
            }
        }
        var css = {};
        for (t in props) {
            if (props.hasOwnProperty(t) && (!any || picked[t])) { css[props[t]] = radius; }
        }
        return this.css(css).addClass('jquery-corner');
    };
})(window.jQuery);
