/*
 * Stand-in for the native body-tracking engine and its depth camera, which can't be had here. It
 * is not a tracker: it plays back the scene file named by the config key Stub.SceneFile (format in
 * README.md), one frame per update, and computes what each module reports from that frame. It
 * exports the nuitrack_* functions that src/NativeImporter.cs imports, with the same struct
 * layouts. No key and no licence is modelled. stubs/stub.targets builds it into libnuitrack.so.
 */
#define _GNU_SOURCE
#include <math.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* Result codes, as NativeImporter.ExceptionType numbers them. */
enum { OK, EXC, TERMINATE, BAD_CONFIG, CONFIG_NOT_FOUND, MODULE_NOT_FOUND, LICENSE, NOT_INIT, NOT_STARTED };
/* Module kinds, and the kinds of data that build() makes. */
enum { DEPTH, USERS, SKELETON, HANDS, GESTURES, STATES, PROGRESS };
#define MAXU 8   /* users in a frame */
#define MAXID 64 /* largest user ID */
#define NJ 25    /* joints, as JointType counts them */
#define MAXG 8   /* gesture and progress records of a user in a frame */
#define MAXM 64  /* live modules */

typedef struct { float x, y, z; } Vec;
typedef struct { int type; float conf; Vec real, proj; float orient[9]; } Joint;
typedef struct { int id; Vec proj, real; } User;
typedef struct { int fps, xres, yres; float hfov; } Mode;
typedef struct { int user, type; } Gesture;
typedef struct { int user, state; } UState;
typedef struct { int type, progress; } GState;
typedef struct { float x, y; bool click; int pressure; float xr, yr, zr; } Hand;

typedef struct {
	int id, x0, y0, x1, y1, depth;
	bool hasj[NJ], hash[2];
	Vec joint[NJ], hand[2];
	float conf[NJ];
	bool click[2];
	int pressure[2], ng, np, gest[MAXG];
	GState prog[MAXG];
} SUser;
typedef struct { int n; SUser u[MAXU]; } SFrame;

/* One kind of data for all modules, freed by every Destroy...Data call. */
typedef struct {
	int rows, cols, n, ids[MAXU], nprog[MAXU];
	uint64_t id, ts;
	Vec floor, normal;
	User users[MAXU];
	Joint joints[MAXU][NJ];
	Hand hands[MAXU][2];
	Gesture gestures[MAXU * MAXG];
	UState states[MAXU * 2];
	GState prog[MAXU][MAXG];
	uint16_t pix[];
} Data;

typedef void (*DataCb)(void *);
typedef void (*UserCb)(void *, int);
typedef void (*IdCb)(int);

typedef struct {
	long id; /* the handle; never reused, so a stale handle finds no module */
	int kind, active, force[MAXID + 1];
	bool mirror, autotrack, control;
	void *cb[3];
	float ms;
} Mod;

typedef struct Conf { char *key, *value; struct Conf *next; } Conf;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static bool inited, running, loaded;
static Conf *conf;
static Mode mode;
static int background, nframes, cur = -1, prev = -1;
static Vec floorPoint, floorNormal;
static SFrame *frames;
static uint64_t count;
static Mod mods[MAXM];
static long serial;

static const char *config(const char *key)
{
	for (Conf *c = conf; c; c = c->next)
		if (!strcmp(c->key, key))
			return c->value;
	return NULL;
}

static SUser *findUser(SFrame *f, int id)
{
	for (int i = 0; f && i < f->n; i++)
		if (f->u[i].id == id)
			return &f->u[i];
	return NULL;
}

static int parse(FILE *fp)
{
	char line[256], word[16], side[8];
	SFrame *f = NULL;
	while (fgets(line, sizeof line, fp)) {
		char *hash = strchr(line, '#');
		if (hash)
			*hash = 0;
		if (sscanf(line, "%15s", word) != 1)
			continue;
		char *a = strstr(line, word) + strlen(word);
		SUser *u = NULL;
		int id, t, ok;
		Vec v;
		float c;
		if (!strcmp(word, "mode"))
			ok = sscanf(a, "%d %d %d %f %d", &mode.fps, &mode.xres, &mode.yres, &mode.hfov, &background) == 5
				&& mode.fps > 0 && mode.xres > 0 && mode.yres > 0;
		else if (!strcmp(word, "floor"))
			ok = sscanf(a, "%f %f %f %f %f %f", &floorPoint.x, &floorPoint.y, &floorPoint.z,
				&floorNormal.x, &floorNormal.y, &floorNormal.z) == 6;
		else if (!strcmp(word, "frame")) {
			frames = realloc(frames, ++nframes * sizeof(SFrame));
			f = memset(&frames[nframes - 1], 0, sizeof(SFrame));
			ok = 1;
		} else if (!f || sscanf(a, "%d", &id) != 1)
			ok = 0;
		else if (!strcmp(word, "user")) {
			ok = f->n < MAXU && id > 0 && id <= MAXID && !findUser(f, id);
			if (ok) {
				u = &f->u[f->n++];
				u->id = id;
				ok = sscanf(a, "%*d %d %d %d %d %d", &u->x0, &u->y0, &u->x1, &u->y1, &u->depth) == 5;
			}
		} else if (!(u = findUser(f, id)))
			ok = 0;
		else if (!strcmp(word, "joint")) {
			ok = sscanf(a, "%*d %d %f %f %f %f", &t, &v.x, &v.y, &v.z, &c) == 5 && t >= 0 && t < NJ;
			if (ok) {
				u->hasj[t] = true;
				u->joint[t] = v;
				u->conf[t] = c;
			}
		} else if (!strcmp(word, "hand")) {
			int click, pressure;
			ok = sscanf(a, "%*d %7s %f %f %f %d %d", side, &v.x, &v.y, &v.z, &click, &pressure) == 6
				&& (!strcmp(side, "left") || !strcmp(side, "right"));
			if (ok) {
				t = !strcmp(side, "right");
				u->hash[t] = true;
				u->hand[t] = v;
				u->click[t] = click;
				u->pressure[t] = pressure;
			}
		} else if (!strcmp(word, "gesture"))
			ok = u->ng < MAXG && sscanf(a, "%*d %d", &u->gest[u->ng++]) == 1;
		else if (!strcmp(word, "progress"))
			ok = u->np < MAXG && sscanf(a, "%*d %d %d", &u->prog[u->np].type, &u->prog[u->np].progress) == 2 && ++u->np;
		else
			ok = 0;
		if (!ok)
			return BAD_CONFIG;
	}
	return nframes && mode.fps > 0 ? OK : BAD_CONFIG;
}

/* Reads the scene once; Run calls it, and so does the output mode, which DepthSensor reads early. */
static int load(void)
{
	if (loaded)
		return OK;
	const char *path = config("Stub.SceneFile");
	if (!path)
		return CONFIG_NOT_FOUND;
	FILE *fp = fopen(path, "r");
	if (!fp)
		return BAD_CONFIG;
	mode = (Mode){ 0 };
	floorPoint = floorNormal = (Vec){ 0 };
	int res = parse(fp);
	fclose(fp);
	if (res != OK) {
		free(frames);
		frames = NULL;
		nframes = 0;
	}
	loaded = res == OK;
	return res;
}

/* The pinhole model of DepthSensor: cX = XRES/2, cY = YRES/2, fX = fY = cX / tan(HFOV/2). */
static float focal(void) { return mode.xres / 2.f / tanf(mode.hfov / 2); }

static Vec toReal(float px, float py, float z)
{
	return (Vec){ (px - mode.xres / 2.f) * z / focal(), -(py - mode.yres / 2.f) * z / focal(), z };
}

/* Projective coordinates in 0..1 of the frame; a point at depth 0 has none. */
static Vec toProj(Vec r)
{
	if (r.z == 0)
		return (Vec){ 0, 0, 0 };
	return (Vec){ (mode.xres / 2.f + focal() * r.x / r.z) / mode.xres, (mode.yres / 2.f - focal() * r.y / r.z) / mode.yres, r.z };
}

/* A user who has left is absent; one with a gesture or progress record is active. */
static int state(int frame, int id)
{
	SUser *u = frame < 0 ? NULL : findUser(&frames[frame], id);
	return !u ? 0 : u->ng || u->np ? 2 : 1;
}

/* Users get a skeleton, in frame order, while StartTracking or auto-tracking says so, up to the limit. */
static bool tracked(Mod *m, int id)
{
	SFrame *f = &frames[cur];
	for (int i = 0, k = 0; i < f->n; i++) {
		int u = f->u[i].id, force = m->force[u];
		bool wanted = force > 0 || (force == 0 && m->autotrack);
		k += wanted;
		if (u == id)
			return wanted && k <= m->active;
	}
	return false;
}

static Data *build(Mod *m, int what)
{
	struct timespec t0, t1;
	clock_gettime(CLOCK_MONOTONIC, &t0);
	bool pixels = what == DEPTH || what == USERS;
	Data *d = calloc(1, sizeof(Data) + (pixels ? mode.xres * mode.yres * sizeof(uint16_t) : 0));
	SFrame *f = &frames[cur];
	d->rows = mode.yres;
	d->cols = mode.xres;
	d->id = count;
	d->ts = count * 1000000 / mode.fps;
	d->floor = floorPoint;
	d->normal = floorNormal;
	for (int y = 0; pixels && y < mode.yres; y++)
		for (int x = 0; x < mode.xres; x++) {
			int v = what == DEPTH ? background : 0;
			for (int i = 0; i < f->n; i++) {
				SUser *u = &f->u[i];
				if (x >= u->x0 && x < u->x1 && y >= u->y0 && y < u->y1)
					v = what == DEPTH ? u->depth : u->id;
			}
			d->pix[y * mode.xres + (what == DEPTH && m->mirror ? mode.xres - 1 - x : x)] = v;
		}
	for (int i = 0; i < f->n; i++) {
		SUser *u = &f->u[i];
		int n = d->n;
		switch (what) {
		case USERS:
			d->users[n].id = u->id;
			d->users[n].proj = (Vec){ (u->x0 + u->x1) / 2.f / mode.xres, (u->y0 + u->y1) / 2.f / mode.yres, u->depth };
			d->users[n].real = toReal((u->x0 + u->x1) / 2.f, (u->y0 + u->y1) / 2.f, u->depth);
			d->n++;
			break;
		case SKELETON:
			if (!tracked(m, u->id))
				break;
			d->ids[n] = u->id;
			for (int j = 0; j < NJ; j++) {
				Joint *J = &d->joints[n][j];
				J->type = j;
				J->orient[0] = J->orient[4] = J->orient[8] = 1;
				if (u->hasj[j]) {
					J->conf = u->conf[j];
					J->real = u->joint[j];
					J->proj = toProj(J->real);
				}
			}
			d->n++;
			break;
		case HANDS:
			d->ids[n] = u->id;
			for (int h = 0; h < 2; h++) {
				Vec p = toProj(u->hand[h]), r = u->hand[h];
				d->hands[n][h] = u->hash[h] ? (Hand){ p.x, p.y, u->click[h], u->pressure[h], r.x, r.y, r.z } : (Hand){ .x = -1 };
			}
			d->n++;
			break;
		case GESTURES:
			for (int g = 0; m->control && g < u->ng; g++)
				d->gestures[d->n++] = (Gesture){ u->id, u->gest[g] };
			break;
		case STATES:
			if (state(cur, u->id) != state(prev, u->id))
				d->states[d->n++] = (UState){ u->id, state(cur, u->id) };
			break;
		case PROGRESS:
			d->states[n] = (UState){ u->id, state(cur, u->id) };
			d->nprog[n] = u->np;
			memcpy(d->prog[n], u->prog, sizeof u->prog);
			d->n++;
		}
	}
	for (int i = 0; what == STATES && prev >= 0 && i < frames[prev].n; i++)
		if (!findUser(f, frames[prev].u[i].id))
			d->states[d->n++] = (UState){ frames[prev].u[i].id, 0 };
	clock_gettime(CLOCK_MONOTONIC, &t1);
	m->ms = (t1.tv_sec - t0.tv_sec) * 1e3f + (t1.tv_nsec - t0.tv_nsec) / 1e6f;
	return d;
}

/* Calls the new-user or lost-user callback for each user in one frame and not in the other. */
static void userEvents(Mod *m, void *cb, int from, int to)
{
	for (int i = 0; cb && from >= 0 && i < frames[from].n; i++) {
		int id = frames[from].u[i].id;
		if (to >= 0 && findUser(&frames[to], id))
			continue;
		if (m->kind == USERS)
			((IdCb)cb)(id);
		else
			((UserCb)cb)((void *)(intptr_t)m->id, id);
	}
}

static void update(Mod *m)
{
	if (m->kind == USERS || m->kind == SKELETON) {
		userEvents(m, m->cb[1], cur, prev);
		userEvents(m, m->cb[2], prev, cur);
	}
	for (int i = 0; i < (m->kind == GESTURES ? 3 : 1); i++)
		if (m->cb[i])
			((DataCb)m->cb[i])(build(m, m->kind == GESTURES ? GESTURES + i : m->kind));
}

static Mod *find(void *handle)
{
	for (int i = 0; i < MAXM; i++)
		if (mods[i].id && mods[i].id == (intptr_t)handle)
			return &mods[i];
	return NULL;
}

static int create(int kind, void **handle)
{
	int res = EXC;
	pthread_mutex_lock(&lock);
	if (!inited)
		res = NOT_INIT;
	for (int i = 0; inited && res != OK && i < MAXM; i++)
		if (!mods[i].id) {
			mods[i] = (Mod){ .id = ++serial, .kind = kind, .active = MAXU, .autotrack = true, .control = true };
			*handle = (void *)(intptr_t)serial;
			res = OK;
		}
	pthread_mutex_unlock(&lock);
	return res;
}

static void destroy(void *handle)
{
	pthread_mutex_lock(&lock);
	Mod *m = find(handle);
	if (m)
		m->id = 0;
	pthread_mutex_unlock(&lock);
}

/* Moves to the next frame and runs the callbacks of one module, or of all when handle is NULL. */
static int step(void *handle, bool all)
{
	pthread_mutex_lock(&lock);
	Mod *m = find(handle);
	int res = !inited ? NOT_INIT : !running ? NOT_STARTED : !all && !m ? MODULE_NOT_FOUND : OK;
	if (res == OK) {
		prev = cur;
		cur = (cur + 1) % nframes;
		count++;
		for (int i = 0; i < MAXM; i++)
			if (mods[i].id && (all || &mods[i] == m))
				update(&mods[i]);
	}
	pthread_mutex_unlock(&lock);
	return res;
}

static void setCallback(void *handle, int i, void *cb)
{
	Mod *m = find(handle);
	if (m)
		m->cb[i] = cb;
}

static float processingTime(void *handle)
{
	Mod *m = find(handle);
	return m ? m->ms : 0;
}

/* Engine */
int nuitrack_Initialize(void) { inited = true; return OK; }

int nuitrack_SetConfigValue(const char *key, const char *value)
{
	if (!key || !*key)
		return BAD_CONFIG;
	pthread_mutex_lock(&lock);
	Conf *c = conf;
	while (c && strcmp(c->key, key))
		c = c->next;
	if (!c) {
		c = calloc(1, sizeof(Conf));
		c->key = strdup(key);
		c->next = conf;
		conf = c;
	}
	free(c->value);
	c->value = strdup(value ? value : "");
	pthread_mutex_unlock(&lock);
	return OK;
}

int nuitrack_GetConfigValue(const char *key, char *value, int size)
{
	if (!key || !*key)
		return BAD_CONFIG;
	const char *v = config(key);
	if (!v)
		return CONFIG_NOT_FOUND;
	snprintf(value, size, "%s", v);
	return OK;
}

int nuitrack_Run(void)
{
	pthread_mutex_lock(&lock);
	int res = !inited ? NOT_INIT : load();
	running = res == OK;
	pthread_mutex_unlock(&lock);
	return res;
}

int nuitrack_Update(void) { return step(NULL, true); }
int nuitrack_SyncUpdate(void *module) { return step(module, false); }
int nuitrack_WaitSyncUpdate(void *module) { return step(module, false); }

int nuitrack_Release(void)
{
	pthread_mutex_lock(&lock);
	while (conf) {
		Conf *next = conf->next;
		free(conf->key);
		free(conf->value);
		free(conf);
		conf = next;
	}
	free(frames);
	frames = NULL;
	nframes = 0;
	cur = prev = -1;
	count = 0;
	inited = running = loaded = false;
	memset(mods, 0, sizeof mods);
	pthread_mutex_unlock(&lock);
	return OK;
}

/* DepthSensor and DepthFrame */
int nuitrack_CreateDepthSensor(void **module) { return create(DEPTH, module); }
void nuitrack_DestroyDepthSensor(void *module) { destroy(module); }
void nuitrack_GetDepthSensorOutputMode(void *module, Mode *m)
{
	pthread_mutex_lock(&lock);
	load();
	*m = mode;
	pthread_mutex_unlock(&lock);
}
void nuitrack_OnDepthSensorUpdate(void *module, DataCb cb) { setCallback(module, 0, cb); }
bool nuitrack_IsDepthSensorMirror(void *module) { Mod *m = find(module); return m && m->mirror; }
void nuitrack_SetDepthSensorMirror(void *module, bool mirror) { Mod *m = find(module); if (m) m->mirror = mirror; }
int nuitrack_GetDepthFrameRows(Data *d) { return d->rows; }
int nuitrack_GetDepthFrameCols(Data *d) { return d->cols; }
uint64_t nuitrack_GetDepthFrameID(Data *d) { return d->id; }
uint64_t nuitrack_GetDepthFrameTimestamp(Data *d) { return d->ts; }
uint16_t *nuitrack_GetDepthFrameData(Data *d) { return d->pix; }
void nuitrack_DestroyDepthSensorData(Data *d) { free(d); }

/* SkeletonTracker and SkeletonData */
int nuitrack_CreateSkeletonTracker(void **module) { return create(SKELETON, module); }
void nuitrack_DestroySkeletonTracker(void *module) { destroy(module); }
void nuitrack_OnSkeletonUpdate(void *module, DataCb cb) { setCallback(module, 0, cb); }
void nuitrack_OnNewUser(void *module, UserCb cb) { setCallback(module, 1, cb); }
void nuitrack_OnLostUser(void *module, UserCb cb) { setCallback(module, 2, cb); }
void nuitrack_SetNumActiveUsers(void *module, int n) { Mod *m = find(module); if (m) m->active = n; }
bool nuitrack_IsAutoTracking(void *module) { Mod *m = find(module); return m && m->autotrack; }
void nuitrack_SetAutoTracking(void *module, bool on) { Mod *m = find(module); if (m) m->autotrack = on; }
bool nuitrack_IsTracking(void *module, int id)
{
	Mod *m = find(module);
	return m && cur >= 0 && id > 0 && id <= MAXID && tracked(m, id);
}
static void force(void *module, int id, int value)
{
	Mod *m = find(module);
	if (m && id > 0 && id <= MAXID)
		m->force[id] = value;
}
void nuitrack_StartTracking(void *module, int id) { force(module, id, 1); }
void nuitrack_StopTracking(void *module, int id) { force(module, id, -1); }
float nuitrack_GetSkeletonTrackerProcessingTime(void *module) { return processingTime(module); }
int nuitrack_GetNumUsers(Data *d) { return d->n; }
int nuitrack_GetSkeletonID(Data *d, int i) { return d->ids[i]; }
void nuitrack_GetSkeletonJoint(Data *d, int i, int j, Joint *joint) { *joint = d->joints[i][j]; }
void nuitrack_DestroySkeletonTrackerData(Data *d) { free(d); }

/* UserTracker and UserFrame */
int nuitrack_CreateUserTracker(void **module) { return create(USERS, module); }
void nuitrack_DestroyUserTracker(void *module) { destroy(module); }
void nuitrack_OnUserTrackerUpdate(void *module, DataCb cb) { setCallback(module, 0, cb); }
void nuitrack_UserTrackerOnNewUser(void *module, IdCb cb) { setCallback(module, 1, cb); }
void nuitrack_UserTrackerOnLostUser(void *module, IdCb cb) { setCallback(module, 2, cb); }
float nuitrack_GetUserTrackerProcessingTime(void *module) { return processingTime(module); }
int nuitrack_GetUserFrameRows(Data *d) { return d->rows; }
int nuitrack_GetUserFrameCols(Data *d) { return d->cols; }
uint64_t nuitrack_GetUserFrameID(Data *d) { return d->id; }
uint64_t nuitrack_GetUserFrameTimestamp(Data *d) { return d->ts; }
uint16_t *nuitrack_GetUserFrameData(Data *d) { return d->pix; }
void nuitrack_GetUserFrameFloor(Data *d, Vec *v) { *v = d->floor; }
void nuitrack_GetUserFrameFloorNormal(Data *d, Vec *v) { *v = d->normal; }
int nuitrack_GetUserFrameNumUsers(Data *d) { return d->n; }
void nuitrack_GetUserFrameUser(Data *d, int i, User *u) { *u = d->users[i]; }
void nuitrack_DestroyUserTrackerData(Data *d) { free(d); }

/* HandTracker and HandTrackerData */
int nuitrack_CreateHandTracker(void **module) { return create(HANDS, module); }
void nuitrack_DestroyHandTracker(void *module) { destroy(module); }
void nuitrack_OnHandTrackerUpdate(void *module, DataCb cb) { setCallback(module, 0, cb); }
float nuitrack_GetHandTrackerProcessingTime(void *module) { return processingTime(module); }
int nuitrack_HandTrackerGetNumUsers(Data *d) { return d->n; }
void nuitrack_HandTrackerGetUserHands(Data *d, int i, int *id, Hand *left, Hand *right)
{
	*id = d->ids[i];
	*left = d->hands[i][0];
	*right = d->hands[i][1];
}
uint64_t nuitrack_GetHandTrackerDataTimestamp(Data *d) { return d->ts; }
void nuitrack_DestroyHandTrackerData(Data *d) { free(d); }

/* GestureRecognizer and its three kinds of data */
int nuitrack_CreateGestureRecognizer(void **module) { return create(GESTURES, module); }
void nuitrack_DestroyGestureRecognizer(void *module) { destroy(module); }
void nuitrack_OnNewGestures(void *module, DataCb cb) { setCallback(module, 0, cb); }
void nuitrack_OnUsersStateChanged(void *module, DataCb cb) { setCallback(module, 1, cb); }
void nuitrack_OnGesturesUpdate(void *module, DataCb cb) { setCallback(module, 2, cb); }
float nuitrack_GetGestureRecognizerProcessingTime(void *module) { return processingTime(module); }
void nuitrack_UserGesturesSetControlStatus(void *module, bool on) { Mod *m = find(module); if (m) m->control = on; }
int nuitrack_GetUserGesturesNumGestures(Data *d) { return d->n; }
void nuitrack_GetUserGesture(Data *d, int i, Gesture *g) { *g = d->gestures[i]; }
uint64_t nuitrack_GetUserGesturesTimestamp(Data *d) { return d->ts; }
void nuitrack_DestroyGestureRecognizerData(Data *d) { free(d); }
int nuitrack_GetNumUsersStateChanges(Data *d) { return d->n; }
void nuitrack_GetUserStateChange(Data *d, int i, UState *s) { *s = d->states[i]; }
uint64_t nuitrack_GetUsersStateChangesTimestamp(Data *d) { return d->ts; }
void nuitrack_DestroyUsersStateChanges(Data *d) { free(d); }
int nuitrack_GetNumUsersGestures(Data *d) { return d->n; }
void nuitrack_GetUserStateData(Data *d, int i, UState *s) { *s = d->states[i]; }
int nuitrack_GetNumUserGestureState(Data *d, int i) { return d->nprog[i]; }
void nuitrack_GetUserGestureState(Data *d, int i, int j, GState *s) { *s = d->prog[i][j]; }
uint64_t nuitrack_GetUsersGesturesStateTimestamp(Data *d) { return d->ts; }
void nuitrack_DestroyUsersStateData(Data *d) { free(d); }
