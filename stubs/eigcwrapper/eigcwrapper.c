/*
 * Stand-in for the native EIGC voice library (libeigcwrapper) and the conference server behind
 * it, built by gcc from Stubs.csproj. It keeps the client's state in memory: audio devices,
 * volumes, mute, properties, the registered user, conferences (ids, keys, membership, Rx/Tx
 * mute), sound sources and their levels, person-to-person and QoS sessions. Every request
 * queues its callback with OK or the error that fits; dispatchListeners delivers one queued
 * callback per call and returns 1 while more wait. No network: calls to the registered user's
 * own SIP address are looped back, every other callee is unknown.
 *
 * The server's accounts (name and password) are provisioned by the cloud (provisionAccount,
 * called by the cloud stand-in) and kept while clients come and go. The server takes a challenge
 * response that is Md5Maker's digest for the account: MD5 over password, name, 4+1 zero and 4
 * 0xff bytes; md5hex("name:realm:" hex1); md5hex(hex2 ":" the unquoted challenge), the realm
 * being the domain. The added EAX effect reads back as property "eax.effect".
 *
 * Errors: client not initialised -> SERVICE_UNAVAILABLE (503), no registered user ->
 * NO_USER_REGISTRED, unknown conference -> CONFERENCE_NOT_FOUND, wrong key or wrong challenge
 * response -> UNAUTHORISED_REQUEST, challenge response "0" -> USER_DECLINE.
 */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

/* MiveVan.ResponseCode */
enum {
	RC_RINGING = 180, RC_OK = 200, RC_BAD_REQUEST = 400, RC_FORBIDDEN = 403, RC_NOT_FOUND = 404,
	RC_DEVICE_BUSY = 486, RC_SERVICE_UNAVAILABLE = 503, RC_USER_DECLINE = 603,
	RC_ILLEGAL_ARGUMENT = 1001, RC_ALREADY_INITIALIZED = 1002, RC_NO_USER_REGISTRED = 1003,
	RC_FORBIDDEN_REQUEST = 1004, RC_UNAUTHORISED_REQUEST = 1005, RC_CONFERENCE_IS_FULL = 1006,
	RC_CONFERENCE_NOT_FOUND = 1007, RC_USER_NOT_FOUND = 1008
};
/* MiveVan.StatusCode */
enum { ST_CLIENT_DOWN = 1, ST_CLIENT_UP = 2, ST_SERVER_CONNECTED = 3, ST_SERVER_DISCONNECTED = 4 };
/* MiveVan.StartSessionEvent */
enum { P2P_RINGING = 1, P2P_ACCEPTED = 2, P2P_REJECTED = 3, P2P_BUSY = 4, P2P_FAILED = 5 };
/* QoS notify reason: reservation valid */
enum { QOS_NOTIFY_VALID = 10 };

#define KEY_LEN 16            /* ConferenceKey.Length */
#define PROXIMITY_ID 1        /* the static proximity conference */
#define MAX_CONFERENCES 64
#define MAX_SOURCES 400
#define MAX_SESSIONS 32
#define MAX_QOS 16
#define MAX_PROPERTIES 64
#define PROPERTY_VALUE_LEN 256 /* getProperty writes at most this many bytes, NUL included */
#define CALIBRATION_TARGET 80  /* speaking level the voice quality test adjusts the input to */

typedef struct { float x, y, z; } Vec;
typedef struct { Vec position; Vec velocity; Vec orientation; uint32_t identity; float gain; } SoundSource;
typedef struct { uint32_t id; int level; } SoundLevel;
typedef struct { uint32_t id; int formant; } SoundFormant;
typedef struct { char name[128]; int id; int level; int muted; } AudioDevice;

/* ---------- callbacks ---------- */

typedef void (*cb_code)(int code);
typedef void (*cb_void)(void);
typedef void (*cb_status)(int status);
typedef void (*cb_str_code)(const char *s, int code);
typedef void (*cb_conf_req_code)(uint32_t conf, uint32_t req, int code);
typedef void (*cb_conf_code)(uint32_t conf, int code);
typedef void (*cb_conf_bool)(uint32_t conf, int flag);
typedef void (*cb_conf_bool_code)(uint32_t conf, int flag, int code);
typedef void (*cb_conf_part)(uint32_t conf, uint32_t part, int mute, int code);
typedef void (*cb_conf_event)(uint32_t conf, uint32_t sender, void *obj, uint32_t size);
typedef void (*cb_conf_text)(uint32_t conf, uint32_t sender, const char *text);
typedef void (*cb_offered)(const char *caller, uint32_t inst);
typedef void (*cb_inst)(uint32_t inst);
typedef void (*cb_start_session)(uint32_t inst, int ev, int code);
typedef void (*cb_qos_setup)(int index, uint16_t port, const char *ip);
typedef void (*cb_qos_int)(int index, int value);
typedef void (*cb_qos)(int index);

enum {
	K_CLIENT_INIT, K_CLIENT_TERMINATED, K_STATUS, K_RECORDING_DONE, K_PLAYBACK_DONE,
	K_REGISTRATION, K_UNREGISTRATION, K_CHALLENGE,
	K_CONF_INIT, K_CONF_TERMINATE, K_CONF_REGISTER, K_CONF_UNREGISTER, K_CONF_JOIN, K_CONF_LEAVE, K_CONF_PARTICIPANT,
	K_CONF_TX, K_CONF_RX, K_CONF_EVENT, K_CONF_TEXT,
	K_P2P_OFFERED, K_P2P_TERMINATED, K_P2P_START, K_P2P_MUTE_TX, K_P2P_MUTE_RX,
	K_QOS_SETUP, K_QOS_TIMEOUT, K_QOS_ERROR, K_QOS_NOTIFY, K_QOS_TERMINATED, K_QOS_GENERAL_ERROR,
	K_COUNT
};

static void *subscribers[K_COUNT];

typedef struct Pending {
	int kind;
	uint32_t a, b;
	int flag, code;
	char *text;
	void *data;
	uint32_t size;
	struct Pending *next;
} Pending;

static Pending *queue_head, *queue_tail;

static void queue(int kind, uint32_t a, uint32_t b, int flag, int code, const char *text, const void *data, uint32_t size)
{
	Pending *p = calloc(1, sizeof(Pending));
	p->kind = kind; p->a = a; p->b = b; p->flag = flag; p->code = code;
	p->text = strdup(text ? text : "");
	if (data && size) {
		p->data = malloc(size);
		memcpy(p->data, data, size);
		p->size = size;
	}
	if (queue_tail)
		queue_tail->next = p;
	else
		queue_head = p;
	queue_tail = p;
}

static void free_pending(Pending *p)
{
	free(p->text);
	free(p->data);
	free(p);
}

static void clear_queue(void)
{
	while (queue_head) {
		Pending *p = queue_head;
		queue_head = p->next;
		free_pending(p);
	}
	queue_tail = NULL;
}

static void deliver(Pending *p)
{
	void *f = subscribers[p->kind];
	if (!f)
		return;
	switch (p->kind) {
	case K_CLIENT_INIT: case K_REGISTRATION: case K_UNREGISTRATION: case K_CONF_INIT: case K_CONF_TERMINATE:
		((cb_code)f)(p->code); break;
	case K_CLIENT_TERMINATED: case K_RECORDING_DONE: case K_PLAYBACK_DONE:
		((cb_void)f)(); break;
	case K_STATUS: ((cb_status)f)(p->code); break;
	case K_CHALLENGE: ((cb_str_code)f)(p->text, p->code); break;
	case K_CONF_REGISTER: ((cb_conf_req_code)f)(p->a, p->b, p->code); break;
	case K_CONF_UNREGISTER: case K_CONF_JOIN: case K_CONF_LEAVE: ((cb_conf_code)f)(p->a, p->code); break;
	case K_CONF_PARTICIPANT: ((cb_conf_part)f)(p->a, p->b, p->flag, p->code); break;
	case K_CONF_TX: case K_CONF_RX: ((cb_conf_bool_code)f)(p->a, p->flag, p->code); break;
	case K_CONF_EVENT: ((cb_conf_event)f)(p->a, p->b, p->data, p->size); break;
	case K_CONF_TEXT: ((cb_conf_text)f)(p->a, p->b, p->text); break;
	case K_P2P_OFFERED: ((cb_offered)f)(p->text, p->a); break;
	case K_P2P_TERMINATED: ((cb_inst)f)(p->a); break;
	case K_P2P_START: ((cb_start_session)f)(p->a, p->flag, p->code); break;
	case K_P2P_MUTE_TX: case K_P2P_MUTE_RX: ((cb_conf_bool_code)f)(p->a, p->flag, p->code); break;
	case K_QOS_SETUP: ((cb_qos_setup)f)((int)p->a, (uint16_t)p->b, p->text); break;
	case K_QOS_ERROR: case K_QOS_NOTIFY: case K_QOS_GENERAL_ERROR: ((cb_qos_int)f)((int)p->a, p->code); break;
	case K_QOS_TIMEOUT: case K_QOS_TERMINATED: ((cb_qos)f)((int)p->a); break;
	}
}

/* ---------- state ---------- */

typedef struct {
	int used;
	uint32_t id;
	int type;
	int has_key;
	unsigned char key[KEY_LEN];
	uint32_t duration, max_size;
	int created_here;   /* registered by the local user */
	int joined;
	int rx_muted, tx_muted;
	char languages[64];
} Conference;

typedef struct {
	int used;
	uint32_t inst, peer;
	int incoming;       /* offered to the local user */
	int active;
	int rx_muted, tx_muted;
} Session;

typedef struct { char name[64]; char value[PROPERTY_VALUE_LEN]; } Property;

static AudioDevice input_devices[] = { { "Built-in Microphone", 1, 100, 0 }, { "Headset Microphone", 2, 100, 0 } };
static AudioDevice output_devices[] = { { "Built-in Speaker", 1, 100, 0 }, { "Headset", 2, 100, 0 } };
static const int input_sensitivity[] = { 80, 100 };  /* percent of the level that reaches the voice */
#define NUM_INPUTS ((int)(sizeof(input_devices) / sizeof(input_devices[0])))
#define NUM_OUTPUTS ((int)(sizeof(output_devices) / sizeof(output_devices[0])))
static int active_input, active_output;

static int initialised;
static char proxy[128], domain[128], server_name[128], registrar[128];
static uint32_t ssrc;
static uint32_t max_bandwidth;
static float amplification = 1.0f;
static int voice_font;
static int eax_effect;
static char speaking_languages[64];

static char challenged_user[128];
static char challenge_text[512];
/* the server's accounts, provisioned by the cloud */
#define MAX_ACCOUNTS 64
static char account_names[MAX_ACCOUNTS][128], account_passwords[MAX_ACCOUNTS][128];
static int num_accounts;
static int challenge_pending;
static uint32_t challenge_count;
static char user[128];
static int registered;
static int conference_initialised;

static Conference conferences[MAX_CONFERENCES];
static uint32_t next_conference_id = PROXIMITY_ID + 1;

static Vec listener_position;
static SoundSource sources[MAX_SOURCES];
static int source_muted[MAX_SOURCES];
static int num_sources;

static Session sessions[MAX_SESSIONS];
static uint32_t next_inst = 1;
static int p2p_initialised;

static int qos_initialised;
static char qos_address[128];
static int qos_active[MAX_QOS];

static Property properties[MAX_PROPERTIES];
static int num_properties;

static int quality_test_running;
static double quality_test_end;

static void copy(char *dst, const char *src, size_t size)
{
	snprintf(dst, size, "%s", src ? src : "");
}

static const char *property(const char *name)
{
	static char effect[16];
	if (strcmp(name, "eax.effect") == 0) {
		snprintf(effect, sizeof(effect), "%d", eax_effect);
		return effect;
	}
	for (int i = 0; i < num_properties; i++)
		if (strcmp(properties[i].name, name) == 0)
			return properties[i].value;
	return "";
}

static void logf_(const char *what, const char *detail)
{
	if (strcmp(property("eigc.log"), "1") == 0)
		fprintf(stderr, "eigcwrapper: %s %s\n", what, detail ? detail : "");
}

/* no libm: the build links none */
static int round_positive(float v)
{
	return v > 0 ? (int)(v + 0.5f) : 0;
}

static float square_root(float v)
{
	if (v <= 0)
		return 0;
	float r = v > 1 ? v : 1;
	for (int i = 0; i < 40; i++)
		r = 0.5f * (r + v / r);
	return r;
}

static double now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

/* the error for a request that needs a registered user, or 0 */
static int user_error(void)
{
	if (!initialised)
		return RC_SERVICE_UNAVAILABLE;
	if (!registered)
		return RC_NO_USER_REGISTRED;
	return 0;
}

static Conference *find_conference(uint32_t id)
{
	for (int i = 0; i < MAX_CONFERENCES; i++)
		if (conferences[i].used && conferences[i].id == id)
			return &conferences[i];
	return NULL;
}

static Conference *new_conference(uint32_t id)
{
	for (int i = 0; i < MAX_CONFERENCES; i++)
		if (!conferences[i].used) {
			memset(&conferences[i], 0, sizeof(Conference));
			conferences[i].used = 1;
			conferences[i].id = id;
			return &conferences[i];
		}
	return NULL;
}

static void reset_conferences(void)
{
	memset(conferences, 0, sizeof(conferences));
	Conference *proximity = new_conference(PROXIMITY_ID);
	proximity->max_size = 100;
}

static int speaking_level(void)
{
	AudioDevice *in = &input_devices[active_input];
	if (!initialised || in->muted)
		return 0;
	return round_positive(in->level * input_sensitivity[active_input] / 100.0f * amplification);
}

static void finish_quality_test(int measured)
{
	if (!quality_test_running)
		return;
	quality_test_running = 0;
	if (measured) {
		/* the input level at which this microphone's voice reaches the target speaking level */
		input_devices[active_input].level =
			round_positive(CALIBRATION_TARGET * 100.0f / (input_sensitivity[active_input] * amplification));
	}
	queue(K_RECORDING_DONE, 0, 0, 0, RC_OK, NULL, NULL, 0);
	queue(K_PLAYBACK_DONE, 0, 0, 0, RC_OK, NULL, NULL, 0);
}

static void check_quality_test(void)
{
	if (quality_test_running && now_ms() >= quality_test_end)
		finish_quality_test(1);
}

static Session *find_session(uint32_t inst)
{
	for (int i = 0; i < MAX_SESSIONS; i++)
		if (sessions[i].used && sessions[i].inst == inst)
			return &sessions[i];
	return NULL;
}

static Session *new_session(void)
{
	for (int i = 0; i < MAX_SESSIONS; i++)
		if (!sessions[i].used) {
			memset(&sessions[i], 0, sizeof(Session));
			sessions[i].used = 1;
			sessions[i].inst = next_inst++;
			return &sessions[i];
		}
	return NULL;
}

/* ---------- common ---------- */

EXPORT void initClient(const char *p, const char *d, const char *s, const char *r, uint32_t id)
{
	logf_("initClient", p);
	if (initialised) {
		queue(K_CLIENT_INIT, 0, 0, 0, RC_ALREADY_INITIALIZED, NULL, NULL, 0);
		return;
	}
	copy(proxy, p, sizeof(proxy));
	copy(domain, d, sizeof(domain));
	copy(server_name, s, sizeof(server_name));
	copy(registrar, r, sizeof(registrar));
	ssrc = id;
	initialised = 1;
	reset_conferences();
	queue(K_CLIENT_INIT, 0, 0, 0, RC_OK, NULL, NULL, 0);
	queue(K_STATUS, 0, 0, 0, ST_CLIENT_UP, NULL, NULL, 0);
}

/* ends everything the client holds; devices, properties and subscribers stay */
EXPORT void terminateClient(void)
{
	logf_("terminateClient", NULL);
	clear_queue();
	if (conference_initialised) /* the conference interface ends with the client */
		queue(K_CONF_TERMINATE, 0, 0, 0, RC_OK, NULL, NULL, 0);
	initialised = registered = challenge_pending = conference_initialised = 0;
	p2p_initialised = qos_initialised = 0;
	user[0] = challenged_user[0] = 0;
	memset(conferences, 0, sizeof(conferences));
	memset(sessions, 0, sizeof(sessions));
	memset(qos_active, 0, sizeof(qos_active));
	num_sources = 0;
	quality_test_running = 0;
	next_conference_id = PROXIMITY_ID + 1;
	queue(K_CLIENT_TERMINATED, 0, 0, 0, RC_OK, NULL, NULL, 0);
}

EXPORT int dispatchListeners(void)
{
	check_quality_test();
	Pending *p = queue_head;
	if (!p)
		return 0;
	queue_head = p->next;
	if (!queue_head)
		queue_tail = NULL;
	deliver(p);
	free_pending(p);
	return queue_head ? 1 : 0;
}

EXPORT void setMaxBandwidth(uint32_t bandwidth) { max_bandwidth = bandwidth; }

EXPORT void setSoundAmplification(float ampl) { amplification = ampl; }

EXPORT int startVoiceQualityTest(int duration)
{
	if (!initialised || quality_test_running || duration <= 0)
		return 0;
	quality_test_running = 1;
	quality_test_end = now_ms() + duration;
	return 1;
}

EXPORT int interruptVoiceQualityTest(void)
{
	if (!quality_test_running)
		return 0;
	finish_quality_test(0);
	return 1;
}

EXPORT int getNumInputDevices(void) { return NUM_INPUTS; }
EXPORT int getNumOutputDevices(void) { return NUM_OUTPUTS; }

EXPORT AudioDevice getInputDevice(int index)
{
	AudioDevice none = { "", 0, 0, 0 };
	return index >= 0 && index < NUM_INPUTS ? input_devices[index] : none;
}

EXPORT AudioDevice getOutputDevice(int index)
{
	AudioDevice none = { "", 0, 0, 0 };
	return index >= 0 && index < NUM_OUTPUTS ? output_devices[index] : none;
}

EXPORT int useInputDevice(int index)
{
	if (index < 0 || index >= NUM_INPUTS)
		return -1;
	active_input = index;
	return 0;
}

EXPORT int useOutputDevice(int index)
{
	if (index < 0 || index >= NUM_OUTPUTS)
		return -1;
	active_output = index;
	return 0;
}

EXPORT AudioDevice getActiveInputDevice(void)
{
	check_quality_test();
	return input_devices[active_input];
}

EXPORT AudioDevice getActiveOutputDevice(void) { return output_devices[active_output]; }

EXPORT void audioInputSetVolume(int level) { input_devices[active_input].level = level; }
EXPORT void audioOutputSetVolume(int level) { output_devices[active_output].level = level; }
EXPORT void AudioInputSwitchOn(void) { input_devices[active_input].muted = 0; }
EXPORT void AudioInputSwitchOff(void) { input_devices[active_input].muted = 1; }
EXPORT void AudioOutputSwitchOn(void) { output_devices[active_output].muted = 0; }
EXPORT void AudioOutputSwitchOff(void) { output_devices[active_output].muted = 1; }

EXPORT void setProperty(const char *name, const char *value)
{
	if (!name || !*name)
		return;
	int i;
	for (i = 0; i < num_properties; i++)
		if (strcmp(properties[i].name, name) == 0)
			break;
	if (i == num_properties) {
		if (num_properties == MAX_PROPERTIES)
			return;
		num_properties++;
		copy(properties[i].name, name, sizeof(properties[i].name));
	}
	copy(properties[i].value, value, sizeof(properties[i].value));
}

/* writes the value (empty for an unknown name) into the caller's buffer, at most PROPERTY_VALUE_LEN bytes */
EXPORT void getProperty(const char *name, char *value)
{
	if (value)
		copy(value, property(name ? name : ""), PROPERTY_VALUE_LEN);
}

EXPORT void SetSubscriber_OnClientInitResponse(cb_code f) { subscribers[K_CLIENT_INIT] = (void *)f; }
EXPORT void SetSubscriber_OnClientTerminated(cb_void f) { subscribers[K_CLIENT_TERMINATED] = (void *)f; }
EXPORT void SetSubscriber_OnStatusChanged(cb_status f) { subscribers[K_STATUS] = (void *)f; }
EXPORT void SetSubscriber_OnVoiceRecordingComplete(cb_void f) { subscribers[K_RECORDING_DONE] = (void *)f; }
EXPORT void SetSubscriber_OnVoicePlaybackComplete(cb_void f) { subscribers[K_PLAYBACK_DONE] = (void *)f; }

/* ---------- registration ---------- */

static void leave_everything(void)
{
	for (int i = 0; i < MAX_CONFERENCES; i++) {
		if (!conferences[i].used)
			continue;
		conferences[i].joined = conferences[i].rx_muted = conferences[i].tx_muted = 0;
		if (conferences[i].created_here)
			conferences[i].used = 0;
	}
	conference_initialised = 0;
}

EXPORT int registerUser(const char *name, const char *password)
{
	logf_("registerUser", name);
	if (!initialised || !name || !*name)
		return -1;
	copy(user, name, sizeof(user));
	registered = 1;
	queue(K_REGISTRATION, 0, 0, 0, RC_OK, NULL, NULL, 0);
	queue(K_STATUS, 0, 0, 0, ST_SERVER_CONNECTED, NULL, NULL, 0);
	return 0;
}

/* the challenge has five ':' fields: "nonce":realm:"opaque":qop:algorithm */
EXPORT void registerChallenge(const char *name)
{
	logf_("registerChallenge", name);
	if (!initialised) {
		queue(K_CHALLENGE, 0, 0, 0, RC_SERVICE_UNAVAILABLE, "", NULL, 0);
		return;
	}
	if (!name || !*name) {
		queue(K_CHALLENGE, 0, 0, 0, RC_ILLEGAL_ARGUMENT, "", NULL, 0);
		return;
	}
	copy(challenged_user, name, sizeof(challenged_user));
	challenge_pending = 1;
	/* nonce: FNV-1a over the user name, the challenge count and the clock */
	uint64_t h = 1469598103934665603ULL;
	char seed[256];
	snprintf(seed, sizeof(seed), "%s/%u/%.0f", name, ++challenge_count, now_ms());
	for (const char *c = seed; *c; c++)
		h = (h ^ (unsigned char)*c) * 1099511628211ULL;
	char challenge[512];
	snprintf(challenge, sizeof(challenge), "\"%016llx\":%s:\"%08x\":auth:MD5", (unsigned long long)h, domain, ssrc);
	copy(challenge_text, challenge, sizeof(challenge_text));
	queue(K_CHALLENGE, 0, 0, 0, RC_OK, challenge, NULL, 0);
}

/* RFC 1321 MD5 of len bytes, as 32 lowercase hex chars */
static void md5hex(const unsigned char *msg, size_t len, char hex[33])
{
	static const uint32_t k[64] = {
		0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
		0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
		0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
		0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
		0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
		0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
		0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
		0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391 };
	static const int r[16] = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };
	uint32_t h[4] = { 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476 };
	size_t padded = (len + 8) / 64 * 64 + 64;
	unsigned char *m = calloc(padded, 1);
	memcpy(m, msg, len);
	m[len] = 0x80;
	for (int i = 0; i < 8; i++)
		m[padded - 8 + i] = (unsigned char)((uint64_t)len * 8 >> (8 * i));
	for (size_t off = 0; off < padded; off += 64) {
		uint32_t w[16], a = h[0], b = h[1], c = h[2], d = h[3];
		for (int i = 0; i < 16; i++)
			w[i] = m[off + 4 * i] | m[off + 4 * i + 1] << 8 | m[off + 4 * i + 2] << 16 | (uint32_t)m[off + 4 * i + 3] << 24;
		for (int i = 0; i < 64; i++) {
			uint32_t f;
			int g;
			if (i < 16) { f = (b & c) | (~b & d); g = i; }
			else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) % 16; }
			else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) % 16; }
			else { f = c ^ (b | ~d); g = 7 * i % 16; }
			f += a + k[i] + w[g];
			a = d; d = c; c = b;
			b += f << r[i / 16 * 4 + i % 4] | f >> (32 - r[i / 16 * 4 + i % 4]);
		}
		h[0] += a; h[1] += b; h[2] += c; h[3] += d;
	}
	free(m);
	for (int i = 0; i < 16; i++)
		sprintf(hex + 2 * i, "%02x", (h[i / 4] >> (8 * (i % 4))) & 0xff);
}

/* the cloud provisions an account (a known name gets the new password) */
EXPORT void provisionAccount(const char *name, const char *password)
{
	int i = 0;
	while (i < num_accounts && strcmp(account_names[i], name) != 0)
		i++;
	if (i == MAX_ACCOUNTS)
		return;
	if (i == num_accounts)
		num_accounts++;
	copy(account_names[i], name, sizeof(account_names[i]));
	copy(account_passwords[i], password, sizeof(account_passwords[i]));
}

/* the response Md5Maker gives for the pending challenge and the account's password */
static void expected_response(const char *password, char hex[33])
{
	unsigned char first[300];
	size_t n = 0, p = strlen(password), u = strlen(challenged_user);
	memcpy(first, password, p);
	memcpy(first + p, challenged_user, u);
	n = p + u;
	memset(first + n, 0, 5);
	memset(first + n + 5, 0xff, 4);
	n += 9;
	char text[700], hex1[33], hex2[33], key[512];
	md5hex(first, n, hex1);
	n = (size_t)snprintf(text, sizeof(text), "%s:%s:%s", challenged_user, domain, hex1);
	md5hex((unsigned char *)text, n, hex2);
	/* unquoted as UnquoteAuthkey does: the challenge's only quotes are around nonce and opaque */
	size_t j = 0;
	for (const char *c = challenge_text; *c; c++)
		if (*c != '"')
			key[j++] = *c;
	key[j] = 0;
	n = (size_t)snprintf(text, sizeof(text), "%s:%s", hex2, key);
	md5hex((unsigned char *)text, n, hex);
}

/* "0" declines the challenge; Md5Maker's digest over the user's password is accepted */
EXPORT void ChallengeResponse(const char *key)
{
	logf_("ChallengeResponse", key);
	if (!initialised) {
		queue(K_REGISTRATION, 0, 0, 0, RC_SERVICE_UNAVAILABLE, NULL, NULL, 0);
		return;
	}
	if (!challenge_pending) {
		queue(K_REGISTRATION, 0, 0, 0, RC_BAD_REQUEST, NULL, NULL, 0);
		return;
	}
	challenge_pending = 0;
	if (!key || !*key || strcmp(key, "0") == 0) {
		queue(K_REGISTRATION, 0, 0, 0, RC_USER_DECLINE, NULL, NULL, 0);
		return;
	}
	int i = 0;
	while (i < num_accounts && strcmp(account_names[i], challenged_user) != 0)
		i++;
	char expected[33] = "";
	if (i < num_accounts)
		expected_response(account_passwords[i], expected);
	if (i == num_accounts || strcmp(key, expected) != 0) {
		queue(K_REGISTRATION, 0, 0, 0, RC_UNAUTHORISED_REQUEST, NULL, NULL, 0);
		return;
	}
	copy(user, challenged_user, sizeof(user));
	registered = 1;
	queue(K_REGISTRATION, 0, 0, 0, RC_OK, NULL, NULL, 0);
	queue(K_STATUS, 0, 0, 0, ST_SERVER_CONNECTED, NULL, NULL, 0);
}

EXPORT void unregisterUser(void)
{
	logf_("unregisterUser", user);
	int error = user_error();
	if (error) {
		queue(K_UNREGISTRATION, 0, 0, 0, error, NULL, NULL, 0);
		return;
	}
	registered = 0;
	user[0] = 0;
	leave_everything();
	queue(K_UNREGISTRATION, 0, 0, 0, RC_OK, NULL, NULL, 0);
	queue(K_STATUS, 0, 0, 0, ST_SERVER_DISCONNECTED, NULL, NULL, 0);
}

EXPORT int getSpeakingLevel(void) { return speaking_level(); }
EXPORT void setVoiceFont(int font) { voice_font = font; }
EXPORT int getVoiceFont(void) { return voice_font; }

EXPORT void SetSubscriber_OnRegistrationResponse(cb_code f) { subscribers[K_REGISTRATION] = (void *)f; }
EXPORT void SetSubscriber_OnUnregistrationResponse(cb_code f) { subscribers[K_UNREGISTRATION] = (void *)f; }
EXPORT void SetSubscriber_OnRegistrationChallenge(cb_str_code f) { subscribers[K_CHALLENGE] = (void *)f; }

/* ---------- conferences ---------- */

EXPORT int initConference(void)
{
	logf_("initConference", user);
	int error = user_error();
	if (!error && conference_initialised)
		error = RC_ALREADY_INITIALIZED;
	queue(K_CONF_INIT, 0, 0, 0, error ? error : RC_OK, NULL, NULL, 0);
	if (!initialised)
		return 0;
	if (!error)
		conference_initialised = 1;
	return 1;
}

EXPORT void setListenerProperties(Vec position, Vec velocity, Vec heading, Vec pitch)
{
	listener_position = position;
}

EXPORT void AddEffect(int effect) { eax_effect = effect; }

EXPORT void setSoundSources(const SoundSource *list, int count)
{
	if (count < 0)
		count = 0;
	if (count > MAX_SOURCES)
		count = MAX_SOURCES;
	int muted[MAX_SOURCES];
	for (int i = 0; i < count; i++) {
		muted[i] = 0;
		for (int j = 0; j < num_sources; j++)
			if (sources[j].identity == list[i].identity)
				muted[i] = source_muted[j];
	}
	if (count)
		memcpy(sources, list, count * sizeof(SoundSource));
	memcpy(source_muted, muted, count * sizeof(int));
	num_sources = count;
}

EXPORT void setListenerAndSources(Vec position, Vec velocity, Vec heading, Vec pitch, const SoundSource *list, int count)
{
	listener_position = position;
	setSoundSources(list, count);
}

static int in_conference(int need_rx, int need_tx)
{
	for (int i = 0; i < MAX_CONFERENCES; i++)
		if (conferences[i].used && conferences[i].joined
			&& (!need_rx || !conferences[i].rx_muted) && (!need_tx || !conferences[i].tx_muted))
			return 1;
	return 0;
}

/* own voice (ssrc) while talking in a conference; others by gain, output level and distance */
EXPORT void getSourceSoundLevels(SoundLevel *levels, int max, int *count)
{
	int n = 0;
	if (registered && in_conference(0, 0)) {
		if (ssrc && n < max) {
			levels[n].id = ssrc;
			levels[n].level = in_conference(0, 1) ? speaking_level() : 0;
			n++;
		}
		AudioDevice *out = &output_devices[active_output];
		int hearing = !out->muted && in_conference(1, 0);
		for (int i = 0; i < num_sources && n < max; i++) {
			float dx = sources[i].position.x - listener_position.x;
			float dy = sources[i].position.y - listener_position.y;
			float dz = sources[i].position.z - listener_position.z;
			float distance = square_root(dx * dx + dy * dy + dz * dz);
			levels[n].id = sources[i].identity;
			levels[n].level = hearing && !source_muted[i]
				? round_positive(sources[i].gain * out->level / (1.0f + distance / 10.0f)) : 0;
			n++;
		}
	}
	for (int i = n; i < max; i++) {
		levels[i].id = 0;
		levels[i].level = 0;
	}
	if (count)
		*count = n;
}

/* the formant of the own voice while it is heard, after the voice font (normal voice: A) */
EXPORT void getSourceFormants(SoundFormant *formants, int max, int *count)
{
	static const int by_font[] = { 1, 2, 3, 4, 5 };  /* A, E, I, O, U */
	int n = 0;
	if (registered && ssrc && max > 0 && in_conference(0, 1) && speaking_level() > 0) {
		formants[0].id = ssrc;
		formants[0].formant = voice_font >= 0 && voice_font < 5 ? by_font[voice_font] : 0;
		n = 1;
	}
	for (int i = n; i < max; i++) {
		formants[i].id = 0;
		formants[i].formant = 0;
	}
	if (count)
		*count = n;
}

EXPORT void conferenceRegister(int type, uint32_t conf_id, const unsigned char *key, uint32_t duration, uint32_t max_size, uint32_t request_id)
{
	logf_("conferenceRegister", user);
	int error = user_error();
	if (!error && !conference_initialised)
		error = RC_SERVICE_UNAVAILABLE;
	if (!error && (max_size < 1 || max_size > 100 || type < 1 || type > 3))
		error = RC_ILLEGAL_ARGUMENT;
	if (error) {
		queue(K_CONF_REGISTER, conf_id, request_id, 0, error, NULL, NULL, 0);
		return;
	}
	Conference *c;
	if (conf_id != 0) {
		/* re-registration of an existing conference: its key must match */
		c = find_conference(conf_id);
		if (!c || conf_id == PROXIMITY_ID)
			error = c ? RC_FORBIDDEN_REQUEST : RC_CONFERENCE_NOT_FOUND;
		else if (c->has_key && (!key || memcmp(c->key, key, KEY_LEN) != 0))
			error = RC_UNAUTHORISED_REQUEST;
	} else {
		c = new_conference(next_conference_id);
		if (!c)
			error = RC_CONFERENCE_IS_FULL;
		else
			conf_id = next_conference_id++;
	}
	if (error) {
		queue(K_CONF_REGISTER, conf_id, request_id, 0, error, NULL, NULL, 0);
		return;
	}
	c->type = type;
	c->duration = duration;
	c->max_size = max_size;
	c->created_here = 1;
	c->joined = 1;
	if (key && !c->has_key) {
		memcpy(c->key, key, KEY_LEN);
		c->has_key = 1;
	}
	queue(K_CONF_REGISTER, conf_id, request_id, 0, RC_OK, NULL, NULL, 0);
}

EXPORT void conferenceUnregister(uint32_t conf_id)
{
	int error = user_error();
	Conference *c = find_conference(conf_id);
	if (!error && !c)
		error = RC_CONFERENCE_NOT_FOUND;
	if (!error && (conf_id == PROXIMITY_ID || !c->created_here))
		error = RC_FORBIDDEN_REQUEST;
	if (!error)
		c->used = 0;
	queue(K_CONF_UNREGISTER, conf_id, 0, 0, error ? error : RC_OK, NULL, NULL, 0);
}

EXPORT void conferenceJoin(uint32_t conf_id, const unsigned char *key)
{
	logf_("conferenceJoin", user);
	int error = user_error();
	Conference *c = find_conference(conf_id);
	if (!error && !c)
		error = RC_CONFERENCE_NOT_FOUND;
	/* the proximity conference is open to everyone */
	if (!error && conf_id != PROXIMITY_ID && c->has_key && (!key || memcmp(c->key, key, KEY_LEN) != 0))
		error = RC_UNAUTHORISED_REQUEST;
	if (!error)
		c->joined = 1;
	queue(K_CONF_JOIN, conf_id, 0, 0, error ? error : RC_OK, NULL, NULL, 0);
}

static int joined_error(uint32_t conf_id, Conference **out)
{
	int error = user_error();
	Conference *c = find_conference(conf_id);
	if (!error && (!c || !c->joined))
		error = RC_CONFERENCE_NOT_FOUND;
	*out = c;
	return error;
}

EXPORT void conferenceLeave(uint32_t conf_id)
{
	Conference *c;
	int error = joined_error(conf_id, &c);
	if (!error)
		c->joined = c->rx_muted = c->tx_muted = 0;
	queue(K_CONF_LEAVE, conf_id, 0, 0, error ? error : RC_OK, NULL, NULL, 0);
}

EXPORT void muteConferenceParticipant(uint32_t conf_id, uint32_t participant, int mute)
{
	Conference *c;
	int error = joined_error(conf_id, &c);
	int found = 0;
	if (!error && participant == ssrc) {
		c->tx_muted = mute != 0;
		found = 1;
	}
	for (int i = 0; !error && i < num_sources; i++)
		if (sources[i].identity == participant) {
			source_muted[i] = mute != 0;
			found = 1;
		}
	if (!error && !found)
		error = RC_USER_NOT_FOUND;
	queue(K_CONF_PARTICIPANT, conf_id, participant, mute != 0, error ? error : RC_OK, NULL, NULL, 0);
}

EXPORT void conferenceTx(uint32_t conf_id, int mute)
{
	Conference *c;
	int error = joined_error(conf_id, &c);
	if (!error)
		c->tx_muted = mute != 0;
	queue(K_CONF_TX, conf_id, 0, mute != 0, error ? error : RC_OK, NULL, NULL, 0);
}

EXPORT void conferenceRx(uint32_t conf_id, int mute)
{
	Conference *c;
	int error = joined_error(conf_id, &c);
	if (!error)
		c->rx_muted = mute != 0;
	queue(K_CONF_RX, conf_id, 0, mute != 0, error ? error : RC_OK, NULL, NULL, 0);
}

EXPORT void SetSpeakingLanguages(const char *languages) { copy(speaking_languages, languages, sizeof(speaking_languages)); }

EXPORT void SetListnerLanguages(uint32_t conf_id, const char *languages)
{
	Conference *c = find_conference(conf_id);
	if (c)
		copy(c->languages, languages, sizeof(c->languages));
}

/* the event reaches the conference's participants: here the local user, from its own ssrc */
EXPORT void createConferenceEvent(uint32_t conf_id, uint32_t to_id, const void *event_obj, uint32_t size)
{
	Conference *c;
	if (!joined_error(conf_id, &c))
		queue(K_CONF_EVENT, conf_id, ssrc, 0, RC_OK, NULL, event_obj, size);
}

EXPORT void sendTextMessage(uint32_t conf_id, uint32_t to_id, const char *text)
{
	Conference *c;
	if (!joined_error(conf_id, &c))
		queue(K_CONF_TEXT, conf_id, ssrc, 0, RC_OK, text, NULL, 0);
}

EXPORT void SetSubscriber_OnInitResponse(cb_code f) { subscribers[K_CONF_INIT] = (void *)f; }
EXPORT void SetSubscriber_OnTerminateResponse(cb_code f) { subscribers[K_CONF_TERMINATE] = (void *)f; }
EXPORT void SetSubscriber_OnConferenceRegister(cb_conf_req_code f) { subscribers[K_CONF_REGISTER] = (void *)f; }
EXPORT void SetSubscriber_OnConferenceUnregister(cb_conf_code f) { subscribers[K_CONF_UNREGISTER] = (void *)f; }
EXPORT void SetSubscriber_OnConferenceJoin(cb_conf_code f) { subscribers[K_CONF_JOIN] = (void *)f; }
EXPORT void SetSubscriber_OnConferenceLeave(cb_conf_code f) { subscribers[K_CONF_LEAVE] = (void *)f; }
EXPORT void SetSubscriber_OnMuteConferenceParticipant(cb_conf_part f) { subscribers[K_CONF_PARTICIPANT] = (void *)f; }
EXPORT void SetSubscriber_OnConferenceTx(cb_conf_bool_code f) { subscribers[K_CONF_TX] = (void *)f; }
EXPORT void SetSubscriber_OnConferenceRx(cb_conf_bool_code f) { subscribers[K_CONF_RX] = (void *)f; }
/* nothing mutes a conference from the server side here, so this one never fires */
EXPORT void SetSubscriber_OnConferenceMuted(cb_conf_bool f) { (void)f; }
EXPORT void SetSubscriber_OnConferenceEvent(cb_conf_event f) { subscribers[K_CONF_EVENT] = (void *)f; }
EXPORT void SetSubscriber_OnTextMessage(cb_conf_text f) { subscribers[K_CONF_TEXT] = (void *)f; }

/* ---------- person to person ---------- */

EXPORT int initP2p(void)
{
	p2p_initialised = initialised;
	return initialised ? 1 : 0;
}

/* a call to "sip:<registered user>@<domain>" is offered back to this client; other callees are unknown */
EXPORT uint32_t startSession(const char *remote)
{
	logf_("startSession", remote);
	Session *s = new_session();
	if (!s)
		return 0;
	int error = user_error();
	if (!error && !p2p_initialised)
		error = RC_SERVICE_UNAVAILABLE;
	char own[300];
	snprintf(own, sizeof(own), "sip:%s@%s", user, domain);
	if (!error && (!remote || strcmp(remote, own) != 0))
		error = RC_USER_NOT_FOUND;
	Session *callee = error ? NULL : new_session();
	if (!error && !callee)
		error = RC_DEVICE_BUSY;
	if (error) {
		queue(K_P2P_START, s->inst, 0, P2P_FAILED, error, NULL, NULL, 0);
		s->used = 0;
		return s->inst;
	}
	s->peer = callee->inst;
	callee->peer = s->inst;
	callee->incoming = 1;
	queue(K_P2P_START, s->inst, 0, P2P_RINGING, RC_RINGING, NULL, NULL, 0);
	queue(K_P2P_OFFERED, callee->inst, 0, 0, RC_OK, own, NULL, 0);
	return s->inst;
}

EXPORT int acceptSession(uint32_t inst)
{
	Session *s = find_session(inst);
	if (!s || !s->incoming || s->active)
		return -1;
	Session *caller = find_session(s->peer);
	s->active = 1;
	if (caller) {
		caller->active = 1;
		queue(K_P2P_START, caller->inst, 0, P2P_ACCEPTED, RC_OK, NULL, NULL, 0);
	}
	return 0;
}

EXPORT int rejectSession(uint32_t inst)
{
	Session *s = find_session(inst);
	if (!s || !s->incoming || s->active)
		return -1;
	Session *caller = find_session(s->peer);
	if (caller) {
		queue(K_P2P_START, caller->inst, 0, P2P_REJECTED, RC_USER_DECLINE, NULL, NULL, 0);
		caller->used = 0;
	}
	s->used = 0;
	return 0;
}

/* the other party is told the session ended */
EXPORT void closeSession(uint32_t inst)
{
	Session *s = find_session(inst);
	if (!s)
		return;
	Session *peer = find_session(s->peer);
	if (peer) {
		queue(K_P2P_TERMINATED, peer->inst, 0, 0, RC_OK, NULL, NULL, 0);
		peer->used = 0;
	}
	s->used = 0;
}

EXPORT void muteRx(uint32_t inst, int mute)
{
	Session *s = find_session(inst);
	if (s && s->active)
		s->rx_muted = mute != 0;
	queue(K_P2P_MUTE_RX, inst, 0, mute != 0, s && s->active ? RC_OK : RC_NOT_FOUND, NULL, NULL, 0);
}

EXPORT void muteTx(uint32_t inst, int mute)
{
	Session *s = find_session(inst);
	if (s && s->active)
		s->tx_muted = mute != 0;
	queue(K_P2P_MUTE_TX, inst, 0, mute != 0, s && s->active ? RC_OK : RC_NOT_FOUND, NULL, NULL, 0);
}

EXPORT void SetSubscriber_OnSessionOffered(cb_offered f) { subscribers[K_P2P_OFFERED] = (void *)f; }
EXPORT void SetSubscriber_OnSessionTerminated(cb_inst f) { subscribers[K_P2P_TERMINATED] = (void *)f; }
EXPORT void SetSubscriber_OnStartSessionResponse(cb_start_session f) { subscribers[K_P2P_START] = (void *)f; }
EXPORT void SetSubscriber_OnMuteTx(cb_conf_bool_code f) { subscribers[K_P2P_MUTE_TX] = (void *)f; }
EXPORT void SetSubscriber_OnMuteRx(cb_conf_bool_code f) { subscribers[K_P2P_MUTE_RX] = (void *)f; }

/* ---------- quality of service ---------- */

EXPORT int initQos(const char *sip_address)
{
	if (!initialised) {
		queue(K_QOS_GENERAL_ERROR, (uint32_t)-1, 0, 0, RC_SERVICE_UNAVAILABLE, NULL, NULL, 0);
		return -1;
	}
	copy(qos_address, sip_address, sizeof(qos_address));
	qos_initialised = 1;
	return 0;
}

/* a path to a well-formed IP address is set up and reported valid at once */
EXPORT int setupQos(int index, const char *ip, uint16_t port, int transport)
{
	unsigned char addr[16];
	int error = 0;
	if (!qos_initialised)
		error = RC_SERVICE_UNAVAILABLE;
	else if (index < 0 || index >= MAX_QOS || !ip || port == 0 || (transport != 0 && transport != 1)
		|| (inet_pton(AF_INET, ip, addr) != 1 && inet_pton(AF_INET6, ip, addr) != 1))
		error = RC_BAD_REQUEST;
	else if (qos_active[index])
		error = RC_DEVICE_BUSY;
	if (error) {
		queue(K_QOS_ERROR, (uint32_t)index, 0, 0, error, NULL, NULL, 0);
		return -1;
	}
	qos_active[index] = 1;
	queue(K_QOS_SETUP, (uint32_t)index, port, 0, RC_OK, ip, NULL, 0);
	queue(K_QOS_NOTIFY, (uint32_t)index, 0, 0, QOS_NOTIFY_VALID, NULL, NULL, 0);
	return 0;
}

EXPORT int hangupQos(int index)
{
	if (index < 0 || index >= MAX_QOS || !qos_active[index]) {
		queue(K_QOS_ERROR, (uint32_t)index, 0, 0, RC_NOT_FOUND, NULL, NULL, 0);
		return -1;
	}
	qos_active[index] = 0;
	queue(K_QOS_TERMINATED, (uint32_t)index, 0, 0, RC_OK, NULL, NULL, 0);
	return 0;
}

EXPORT void SetSubscriber_OnQosSetup(cb_qos_setup f) { subscribers[K_QOS_SETUP] = (void *)f; }
EXPORT void SetSubscriber_OnQosTimeout(cb_qos f) { subscribers[K_QOS_TIMEOUT] = (void *)f; }
EXPORT void SetSubscriber_OnQosError(cb_qos_int f) { subscribers[K_QOS_ERROR] = (void *)f; }
EXPORT void SetSubscriber_OnQosNotify(cb_qos_int f) { subscribers[K_QOS_NOTIFY] = (void *)f; }
EXPORT void SetSubscriber_OnQosTerminated(cb_qos f) { subscribers[K_QOS_TERMINATED] = (void *)f; }
EXPORT void SetSubscriber_OnQosGeneralError(cb_qos_int f) { subscribers[K_QOS_GENERAL_ERROR] = (void *)f; }
