/*
 * Replacement for the native SPICE glue library (libspiceglue-0) that SpiceGlue.cs imports.
 * It is not the original library: it is written from the C# callers and hands the real SPICE
 * work to Debian's spice-client-glib, printers to CUPS. spice-client-glib is not thread-safe,
 * so every call that touches the session runs on the thread of SpiceGlibGlue_MainLoop.
 */
#include <spice-client.h>
#include <cups/cups.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* Connection state returned by SpiceGlibGlue_isConnected. */
enum { ST_CONNECTING = 0, ST_CONNECTED = 1, ST_CLOSED = -1, ST_LOST = -2, ST_FAILED = -3 };

static GMutex lock;
static GCond done_cond;
static int verbose;
static int initialized;

static SpiceSession *session;
static SpiceMainChannel *main_channel;
static SpiceInputsChannel *inputs;
static GMainLoop *loop;
static int loop_running;
static int state = ST_CLOSED;

/* Display: the primary surface, and whether it changed since the last copy. */
static guint8 *primary;
static int primary_w, primary_h, primary_stride, primary_fmt, display_dirty;
static int geom_x, geom_y, geom_w = 1, geom_h = 1;
static int last_x, last_y;

/* Cursor: shape (RGBA), id bumped on each new shape, visibility and guest position. */
static guint32 *cursor_rgba;
static int cursor_w, cursor_h, cursor_hx, cursor_hy, cursor_visible, cursor_x, cursor_y;
static guint cursor_id;

static unsigned char keys_down[512];
static GHashTable *shared_printers;
static char **printer_list;
static int printer_next;

static GPtrArray *usb_list;
static guint usb_next;
static GHashTable *usb_pending;
static int usb_list_changed, usb_err_changed;
static char usb_err[1024];

static int clipboard_to_guest = 1, clipboard_to_client = 1;

static void glue_log(const char *fmt, ...) {
	va_list ap;
	if (!verbose)
		return;
	va_start(ap, fmt);
	fprintf(stderr, "spiceglue: ");
	vfprintf(stderr, fmt, ap);
	fputc('\n', stderr);
	va_end(ap);
}

/* Runs fn(data) on the main loop thread and waits for it; directly when no loop runs. */
typedef struct { GSourceFunc fn; gpointer data; int done; } Call;

static gboolean call_in_loop(gpointer p) {
	Call *c = p;
	c->fn(c->data);
	g_mutex_lock(&lock);
	c->done = 1;
	g_cond_broadcast(&done_cond);
	g_mutex_unlock(&lock);
	return G_SOURCE_REMOVE;
}

static void run_in_loop(GSourceFunc fn, gpointer data) {
	Call c = { fn, data, 0 };
	g_mutex_lock(&lock);
	if (!loop_running) {
		g_mutex_unlock(&lock);
		fn(data);
		return;
	}
	g_idle_add(call_in_loop, &c);
	while (!c.done)
		g_cond_wait(&done_cond, &lock);
	g_mutex_unlock(&lock);
}

/* Reads a value that the main loop thread writes. */
static int read_locked(const int *v) {
	int value;
	g_mutex_lock(&lock);
	value = *v;
	g_mutex_unlock(&lock);
	return value;
}

static void set_state(int s) {
	g_mutex_lock(&lock);
	state = s;
	g_mutex_unlock(&lock);
}

EXPORT void SpiceGlibGlue_InitializeLogging(int verbosityLevel) {
	verbose = verbosityLevel;
	spice_util_set_debug(verbosityLevel > 1);
}

EXPORT void SpiceGlibGlueInitializeGlue(void) {
	if (initialized)
		return;
	initialized = 1;
	shared_printers = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, NULL);
	usb_pending = g_hash_table_new(g_direct_hash, g_direct_equal);
	glue_log("initialized");
}

/* ---- Connection ---- */

static void main_channel_event(SpiceChannel *channel, SpiceChannelEvent event, gpointer data) {
	glue_log("main channel event %d", event);
	switch (event) {
	case SPICE_CHANNEL_OPENED:
		set_state(ST_CONNECTED);
		break;
	case SPICE_CHANNEL_CLOSED:
		set_state(ST_CLOSED);
		break;
	case SPICE_CHANNEL_ERROR_IO:
		set_state(state == ST_CONNECTED ? ST_LOST : ST_FAILED);
		break;
	case SPICE_CHANNEL_ERROR_CONNECT: case SPICE_CHANNEL_ERROR_TLS:
	case SPICE_CHANNEL_ERROR_LINK: case SPICE_CHANNEL_ERROR_AUTH:
		set_state(ST_FAILED);
		break;
	default:
		return;
	}
	if (state != ST_CONNECTED && loop)
		g_main_loop_quit(loop);
}

static void primary_create(SpiceChannel *c, gint format, gint width, gint height, gint stride,
		gint shmid, gpointer imgdata, gpointer data) {
	glue_log("primary surface %dx%d format %d", width, height, format);
	g_mutex_lock(&lock);
	primary = imgdata;
	primary_w = width;
	primary_h = height;
	primary_stride = stride;
	primary_fmt = format;
	display_dirty = 1;
	g_mutex_unlock(&lock);
}

static void primary_destroy(SpiceChannel *c, gpointer data) {
	g_mutex_lock(&lock);
	primary = NULL;
	primary_w = primary_h = 0;
	g_mutex_unlock(&lock);
}

static void display_invalidate(SpiceChannel *c, gint x, gint y, gint w, gint h, gpointer data) {
	g_mutex_lock(&lock);
	display_dirty = 1;
	g_mutex_unlock(&lock);
}

static void cursor_set(SpiceChannel *c, gint width, gint height, gint hot_x, gint hot_y,
		gpointer rgba, gpointer data) {
	g_mutex_lock(&lock);
	if (rgba) {
		g_free(cursor_rgba);
		cursor_rgba = g_memdup2(rgba, (gsize)width * height * 4);
		cursor_w = width;
		cursor_h = height;
		cursor_hx = hot_x;
		cursor_hy = hot_y;
		cursor_id++;
	}
	cursor_visible = cursor_rgba != NULL;
	g_mutex_unlock(&lock);
}

static void cursor_hide(SpiceChannel *c, gpointer data) {
	g_mutex_lock(&lock);
	cursor_visible = 0;
	g_mutex_unlock(&lock);
}

static void cursor_move(SpiceChannel *c, gint x, gint y, gpointer data) {
	g_mutex_lock(&lock);
	cursor_x = x;
	cursor_y = y;
	g_mutex_unlock(&lock);
}

static gboolean clipboard_grab(SpiceMainChannel *m, guint selection, gpointer types, guint ntypes,
		gpointer data) {
	glue_log("guest clipboard offered, %s", clipboard_to_client ? "accepted" : "refused");
	return clipboard_to_client;
}

static gboolean clipboard_request(SpiceMainChannel *m, guint selection, guint type, gpointer data) {
	/* No local clipboard is kept here, so a request can only be refused; it is refused
	 * and logged as such when sending to the guest is disabled. */
	glue_log("guest asks for the client clipboard, %s", clipboard_to_guest ? "nothing to send" : "disabled");
	return FALSE;
}

static void usb_device_changed(SpiceUsbDeviceManager *m, SpiceUsbDevice *d, gpointer data) {
	g_mutex_lock(&lock);
	usb_list_changed = 1;
	g_mutex_unlock(&lock);
}

static void mouse_update(SpiceChannel *channel, gpointer data);

static void channel_new(SpiceSession *s, SpiceChannel *channel, gpointer data) {
	if (SPICE_IS_MAIN_CHANNEL(channel)) {
		main_channel = SPICE_MAIN_CHANNEL(channel);
		g_signal_connect(channel, "channel-event", G_CALLBACK(main_channel_event), NULL);
		g_signal_connect(channel, "main-mouse-update", G_CALLBACK(mouse_update), NULL);
		g_signal_connect(channel, "main-clipboard-selection-grab", G_CALLBACK(clipboard_grab), NULL);
		g_signal_connect(channel, "main-clipboard-selection-request", G_CALLBACK(clipboard_request), NULL);
	} else if (SPICE_IS_DISPLAY_CHANNEL(channel)) {
		g_signal_connect(channel, "display-primary-create", G_CALLBACK(primary_create), NULL);
		g_signal_connect(channel, "display-primary-destroy", G_CALLBACK(primary_destroy), NULL);
		g_signal_connect(channel, "display-invalidate", G_CALLBACK(display_invalidate), NULL);
	} else if (SPICE_IS_CURSOR_CHANNEL(channel)) {
		g_signal_connect(channel, "cursor-set", G_CALLBACK(cursor_set), NULL);
		g_signal_connect(channel, "cursor-hide", G_CALLBACK(cursor_hide), NULL);
		g_signal_connect(channel, "cursor-reset", G_CALLBACK(cursor_hide), NULL);
		g_signal_connect(channel, "cursor-move", G_CALLBACK(cursor_move), NULL);
	} else if (SPICE_IS_INPUTS_CHANNEL(channel)) {
		inputs = SPICE_INPUTS_CHANNEL(channel);
	}
	spice_channel_connect(channel);
}

/* Returns 0 when the connection has been started, non-zero for arguments it can't use. */
EXPORT short SpiceGlibGlue_Connect(const char *host, const char *port, const char *tls_port,
		const char *ws_port, const char *password, const char *ca_file, const char *cert_subject,
		int sound) {
	SpiceUsbDeviceManager *usb;
	set_state(ST_FAILED);
	if (loop)
		return 4;  /* a session is still running */
	if (!host || !*host || ((!port || !*port) && (!tls_port || !*tls_port)))
		return 1;
	if (ws_port && *ws_port) {
		fprintf(stderr, "spiceglue: spice-client-glib has no WebSocket transport, port %s not usable\n", ws_port);
		return 2;
	}
	session = spice_session_new();
	g_object_set(session, "host", host, "enable-audio", sound != 0, NULL);
	if (port && *port) g_object_set(session, "port", port, NULL);
	if (tls_port && *tls_port) g_object_set(session, "tls-port", tls_port, NULL);
	if (password && *password) g_object_set(session, "password", password, NULL);
	if (ca_file && *ca_file) g_object_set(session, "ca-file", ca_file, NULL);
	if (cert_subject && *cert_subject) g_object_set(session, "cert-subject", cert_subject, NULL);
	g_signal_connect(session, "channel-new", G_CALLBACK(channel_new), NULL);
	usb = spice_usb_device_manager_get(session, NULL);
	if (usb) {
		g_signal_connect(usb, "device-added", G_CALLBACK(usb_device_changed), NULL);
		g_signal_connect(usb, "device-removed", G_CALLBACK(usb_device_changed), NULL);
	}
	memset(keys_down, 0, sizeof keys_down);
	set_state(ST_CONNECTING);
	loop = g_main_loop_new(NULL, FALSE);
	glue_log("connecting to %s port %s", host, port ? port : "");
	if (!spice_session_connect(session)) {
		set_state(ST_FAILED);
		return 3;
	}
	return 0;
}

/* Runs the GLib main loop on the calling thread until the session ends. */
EXPORT void SpiceGlibGlue_MainLoop(void) {
	if (!loop)
		return;
	g_mutex_lock(&lock);
	loop_running = 1;
	g_mutex_unlock(&lock);
	g_main_loop_run(loop);
	g_mutex_lock(&lock);
	loop_running = 0;
	primary = NULL;
	primary_w = primary_h = 0;
	g_mutex_unlock(&lock);
	while (g_main_context_iteration(NULL, FALSE))
		;
	spice_session_disconnect(session);
	g_object_unref(session);
	session = NULL;
	main_channel = NULL;
	inputs = NULL;
	g_main_loop_unref(loop);
	loop = NULL;
}

EXPORT short SpiceGlibGlue_isConnected(void) {
	return read_locked(&state);
}

static gboolean do_disconnect(gpointer data) {
	if (session)
		spice_session_disconnect(session);
	set_state(ST_CLOSED);
	if (loop)
		g_main_loop_quit(loop);
	return G_SOURCE_REMOVE;
}

EXPORT void SpiceGlibGlue_Disconnect(void) {
	run_in_loop(do_disconnect, NULL);
}

/* ---- Display ---- */

/* Copies the primary surface as RGBA into buffer when it changed (1). When width and height
 * are not the surface's size they are set to it and nothing is copied (2); 0: nothing new. */
EXPORT short SpiceGlibGlueUpdateDisplayData(guint32 *buffer, int *width, int *height) {
	int x, y;
	short result = 0;
	g_mutex_lock(&lock);
	if (primary && (*width != primary_w || *height != primary_h)) {
		*width = primary_w;
		*height = primary_h;
		result = 2;
	} else if (primary && display_dirty) {
		for (y = 0; y < primary_h; y++) {
			const guint8 *row = primary + (gsize)y * primary_stride;
			guint32 *out = buffer + (gsize)y * primary_w;
			for (x = 0; x < primary_w; x++) {
				guint32 p;
				if (primary_fmt == SPICE_SURFACE_FMT_16_565) {
					p = ((const guint16 *)row)[x];
					out[x] = 0xff000000u | ((p & 0x1f) << 19) | ((p >> 5 & 0x3f) << 10) | ((p >> 11) << 3);
				} else if (primary_fmt == SPICE_SURFACE_FMT_16_555) {
					p = ((const guint16 *)row)[x];
					out[x] = 0xff000000u | ((p & 0x1f) << 19) | ((p >> 5 & 0x1f) << 11) | ((p >> 10 & 0x1f) << 3);
				} else {
					p = ((const guint32 *)row)[x];  /* xRGB: B, G, R, x in memory */
					out[x] = 0xff000000u | ((p & 0xff) << 16) | (p & 0xff00) | ((p >> 16) & 0xff);
				}
			}
		}
		display_dirty = 0;
		result = 1;
	}
	g_mutex_unlock(&lock);
	return result;
}

/* Where the display is drawn in the window; mouse positions are mapped through it. */
EXPORT int SpiceGlibRecalcGeometry(int x, int y, int w, int h) {
	g_mutex_lock(&lock);
	geom_x = x;
	geom_y = y;
	geom_w = w > 0 ? w : 1;
	geom_h = h > 0 ? h : 1;
	g_mutex_unlock(&lock);
	return 0;
}

typedef struct { guint32 width, height, hot_x, hot_y; } CursorData;

/* Copies the cursor shape (at most 256x256) when its id is not previousCursorId (1). */
EXPORT short SpiceGlibGlueGetCursor(guint previousCursorId, guint *currentCursorId,
		guint *showInClient, CursorData *cursor, guint32 *buffer) {
	short result = 0;
	g_mutex_lock(&lock);
	*currentCursorId = cursor_id;
	*showInClient = cursor_visible;
	if (cursor_rgba && cursor_id != previousCursorId && cursor_w * cursor_h <= 65536) {
		memcpy(buffer, cursor_rgba, (gsize)cursor_w * cursor_h * 4);
		cursor->width = cursor_w;
		cursor->height = cursor_h;
		cursor->hot_x = cursor_hx;
		cursor->hot_y = cursor_hy;
		result = 1;
	}
	g_mutex_unlock(&lock);
	return result;
}

static int current_mouse_mode = SPICE_MOUSE_MODE_SERVER;

static void mouse_update(SpiceChannel *channel, gpointer data) {
	int mode;
	g_object_get(channel, "mouse-mode", &mode, NULL);
	glue_log("mouse mode %d", mode);
	current_mouse_mode = mode;
}

static int mouse_mode(void) {
	return current_mouse_mode;
}

/* The guest's cursor position in window coordinates, in server mouse mode (1); in client
 * mode the local pointer is the cursor (0). */
EXPORT short SpiceGlibGlueGetCursorPosition(int *x, int *y) {
	short result = 0;
	g_mutex_lock(&lock);
	if (loop_running && primary_w > 0 && mouse_mode() == SPICE_MOUSE_MODE_SERVER) {
		*x = geom_x + cursor_x * geom_w / primary_w;
		*y = geom_y + cursor_y * geom_h / primary_h;
		result = 1;
	}
	g_mutex_unlock(&lock);
	return result;
}

/* ---- Input ---- */

typedef struct { int kind, a, b, c, d, e; } Input;
enum { IN_MOTION, IN_BUTTON, IN_SCROLL, IN_KEY, IN_RELEASE_ALL };

static void send_motion(int x, int y, int buttons) {
	int gx, gy;
	g_mutex_lock(&lock);
	gx = primary_w ? (x - geom_x) * primary_w / geom_w : 0;
	gy = primary_h ? (y - geom_y) * primary_h / geom_h : 0;
	g_mutex_unlock(&lock);
	if (mouse_mode() == SPICE_MOUSE_MODE_CLIENT)
		spice_inputs_channel_position(inputs, CLAMP(gx, 0, primary_w), CLAMP(gy, 0, primary_h), 0, buttons);
	else if (gx != last_x || gy != last_y)
		spice_inputs_channel_motion(inputs, gx - last_x, gy - last_y, buttons);
	last_x = gx;
	last_y = gy;
}

static gboolean do_input(gpointer p) {
	Input *in = p;
	int i;
	if (!inputs || state != ST_CONNECTED)
		return G_SOURCE_REMOVE;
	switch (in->kind) {
	case IN_MOTION:
		send_motion(in->a, in->b, in->c);
		break;
	case IN_BUTTON:
		send_motion(in->a, in->b, in->d);
		if (in->e)
			spice_inputs_channel_button_press(inputs, in->c, in->d);
		else
			spice_inputs_channel_button_release(inputs, in->c, in->d);
		break;
	case IN_SCROLL:
		i = in->b ? SPICE_MOUSE_BUTTON_DOWN : SPICE_MOUSE_BUTTON_UP;
		spice_inputs_channel_button_press(inputs, i, in->a);
		spice_inputs_channel_button_release(inputs, i, in->a);
		break;
	case IN_KEY:
		keys_down[in->b & 0x1ff] = in->a != 0;
		if (in->a)
			spice_inputs_channel_key_press(inputs, in->b);
		else
			spice_inputs_channel_key_release(inputs, in->b);
		break;
	case IN_RELEASE_ALL:
		for (i = 0; i < 512; i++)
			if (keys_down[i]) {
				keys_down[i] = 0;
				spice_inputs_channel_key_release(inputs, i);
			}
		break;
	}
	return G_SOURCE_REMOVE;
}

static short post_input(int kind, int a, int b, int c, int d, int e) {
	Input in = { kind, a, b, c, d, e };
	run_in_loop(do_input, &in);
	return 0;
}

EXPORT short SpiceGlibGlueButtonEvent(int x, int y, short buttonId, short buttonState, short isDown) {
	return post_input(IN_BUTTON, x, y, buttonId, buttonState, isDown);
}

EXPORT short SpiceGlibGlueMotionEvent(int x, int y, short buttonState) {
	return post_input(IN_MOTION, x, y, buttonState, 0, 0);
}

EXPORT short SpiceGlibGlueScrollEvent(short buttonState, short isDown) {
	return post_input(IN_SCROLL, buttonState, isDown, 0, 0, 0);
}

/* hardware_keycode: PC XT scancode, 0x100 added for the 0xE0-prefixed keys. */
EXPORT void SpiceGlibGlue_SpiceKeyEvent(short isDown, int hardware_keycode) {
	post_input(IN_KEY, isDown, hardware_keycode, 0, 0, 0);
}

EXPORT short SpiceGlibGlueOnGainFocus(void) {
	return 0;
}

/* Keys still down when the window loses focus are released in the guest. */
EXPORT short SpiceGlibGlueOnLoseFocus(void) {
	return post_input(IN_RELEASE_ALL, 0, 0, 0, 0, 0);
}

/* ---- Power ---- */

/* SPICE carries no power message: the event is kept and logged, and shutdown and power down
 * end the session as the guest going off would. */
static int last_power_event = -1;

static gboolean do_power(gpointer p) {
	last_power_event = *(short *)p;
	fprintf(stderr, "spiceglue: power event %d\n", last_power_event);
	if (last_power_event != 0)
		do_disconnect(NULL);
	return G_SOURCE_REMOVE;
}

EXPORT void SpiceGlibGlue_SendPowerEvent(short powerEvent) {
	run_in_loop(do_power, &powerEvent);
}

/* ---- Clipboard ---- */

EXPORT void SpiceGlibGlue_InitClipboard(short enableClipboardToGuest, short enableClipboardToClient) {
	clipboard_to_guest = enableClipboardToGuest != 0;
	clipboard_to_client = enableClipboardToClient != 0;
	glue_log("clipboard to guest %d, to client %d", clipboard_to_guest, clipboard_to_client);
}

/* ---- Printers: the local ones from CUPS, and the set shared with the guest ---- */

EXPORT void SpiceGlibGlueGetLocalPrinterList(void) {
	cups_dest_t *dests;
	int i, n = cupsGetDests(&dests);
	g_strfreev(printer_list);
	printer_list = g_new0(char *, n + 1);
	for (i = 0; i < n; i++)
		printer_list[i] = g_strdup(dests[i].name);
	cupsFreeDests(n, dests);
	printer_next = 0;
}

/* Writes the next printer's name (empty after the last one) into a 1024-byte buffer. */
EXPORT void SpiceGlibGlueGetNextLocalPrinter(char *printerName, int *isShared) {
	const char *name = printer_list ? printer_list[printer_next] : NULL;
	*isShared = 0;
	printerName[0] = 0;
	if (!name)
		return;
	printer_next++;
	g_strlcpy(printerName, name, 1024);
	*isShared = g_hash_table_contains(shared_printers, name);
}

static int printer_known(const char *name) {
	cups_dest_t *dest = name ? cupsGetNamedDest(CUPS_HTTP_DEFAULT, name, NULL) : NULL;
	if (!dest) {
		fprintf(stderr, "spiceglue: printer '%s' unknown to CUPS\n", name ? name : "");
		return 0;
	}
	cupsFreeDests(1, dest);
	return 1;
}

EXPORT int SpiceGlibGlueSharePrinter(const char *printerName) {
	if (!printer_known(printerName))
		return -1;
	g_hash_table_add(shared_printers, g_strdup(printerName));
	glue_log("printer '%s' shared", printerName);
	return 0;
}

EXPORT int SpiceGlibGlueUnsharePrinter(const char *printerName) {
	if (!printer_known(printerName))
		return -1;
	g_hash_table_remove(shared_printers, printerName);
	glue_log("printer '%s' unshared", printerName);
	return 0;
}

/* ---- USB redirection through the session's SpiceUsbDeviceManager ---- */

static gboolean do_usb_list(gpointer p) {
	SpiceUsbDeviceManager *m = session ? spice_usb_device_manager_get(session, NULL) : NULL;
	if (usb_list)
		g_ptr_array_unref(usb_list);
	usb_list = m ? spice_usb_device_manager_get_devices(m) : NULL;
	usb_next = 0;
	g_mutex_lock(&lock);
	usb_list_changed = 0;
	g_mutex_unlock(&lock);
	return G_SOURCE_REMOVE;
}

EXPORT void SpiceGlibGlue_GetUsbDeviceList(void) {
	run_in_loop(do_usb_list, NULL);
}

typedef struct { char *name, *id; int shared, enabled, pending; SpiceUsbDevice *dev; } UsbNext;

static gboolean do_usb_next(gpointer p) {
	UsbNext *u = p;
	SpiceUsbDeviceManager *m = session ? spice_usb_device_manager_get(session, NULL) : NULL;
	char *s;
	if (!m || !usb_list || usb_next >= usb_list->len)
		return G_SOURCE_REMOVE;
	u->dev = g_ptr_array_index(usb_list, usb_next++);
	s = spice_usb_device_get_description(u->dev, "%1$s %2$s");
	g_strlcpy(u->name, s, 1024);
	g_free(s);
	s = spice_usb_device_get_description(u->dev, "%3$s");
	g_strlcpy(u->id, s, 32);
	g_free(s);
	u->shared = spice_usb_device_manager_is_device_connected(m, u->dev);
	u->enabled = spice_usb_device_manager_can_redirect_device(m, u->dev, NULL);
	u->pending = g_hash_table_contains(usb_pending, u->dev);
	return G_SOURCE_REMOVE;
}

/* Fills the next device (name in 1024 bytes, id in 32); NULL and empty strings after the last. */
EXPORT SpiceUsbDevice *SpiceGlibGlue_GetNextUsbDevice(char *devName, char *devId, int *isShared,
		int *isEnabled, int *isOpPending) {
	UsbNext u = { devName, devId, 0, 0, 0, NULL };
	devName[0] = devId[0] = 0;
	run_in_loop(do_usb_next, &u);
	*isShared = u.shared;
	*isEnabled = u.enabled;
	*isOpPending = u.pending;
	return u.dev;
}

EXPORT int SpiceGlibGlue_isUsbDeviceListChanged(void) {
	return read_locked(&usb_list_changed);
}

static void usb_done(GObject *source, GAsyncResult *res, gpointer dev) {
	GError *err = NULL;
	gboolean connecting = GPOINTER_TO_INT(g_hash_table_lookup(usb_pending, dev)) == 1;
	gboolean ok = connecting
		? spice_usb_device_manager_connect_device_finish(SPICE_USB_DEVICE_MANAGER(source), res, &err)
		: spice_usb_device_manager_disconnect_device_finish(SPICE_USB_DEVICE_MANAGER(source), res, &err);
	g_hash_table_remove(usb_pending, dev);
	g_mutex_lock(&lock);
	if (!ok) {
		g_strlcpy(usb_err, err ? err->message : "USB redirection failed", sizeof usb_err);
		usb_err_changed = 1;
	}
	usb_list_changed = 1;
	g_mutex_unlock(&lock);
	g_clear_error(&err);
}

typedef struct { SpiceUsbDevice *dev; int connect; } UsbOp;

static gboolean do_usb_op(gpointer p) {
	UsbOp *op = p;
	SpiceUsbDeviceManager *m = session ? spice_usb_device_manager_get(session, NULL) : NULL;
	if (!m || !op->dev || g_hash_table_contains(usb_pending, op->dev))
		return G_SOURCE_REMOVE;
	g_hash_table_insert(usb_pending, op->dev, GINT_TO_POINTER(op->connect ? 1 : 2));
	if (op->connect)
		spice_usb_device_manager_connect_device_async(m, op->dev, NULL, usb_done, op->dev);
	else
		spice_usb_device_manager_disconnect_device_async(m, op->dev, NULL, usb_done, op->dev);
	return G_SOURCE_REMOVE;
}

EXPORT void SpiceGlibGlue_ShareUsbDevice(SpiceUsbDevice *dev) {
	UsbOp op = { dev, 1 };
	run_in_loop(do_usb_op, &op);
}

EXPORT void SpiceGlibGlue_UnshareUsbDevice(SpiceUsbDevice *dev) {
	UsbOp op = { dev, 0 };
	run_in_loop(do_usb_op, &op);
}

EXPORT int SpiceGlibGlue_isUsbErrMsgChanged(void) {
	return read_locked(&usb_err_changed);
}

EXPORT void SpiceGlibGlue_GetUsbErrMsg(char *errMsg) {
	g_mutex_lock(&lock);
	g_strlcpy(errMsg, usb_err, 1024);
	usb_err_changed = 0;
	g_mutex_unlock(&lock);
}
