/*
 * michell_capi.c: a stand-in for QuickWake's native engine michell_capi.
 *
 * This is not the real solver. Every result is a plain computation from the mesh and the
 * arguments: hydrostatics by integrating the triangles below the waterline (the mesh is a half
 * hull on y >= 0, mirrored), ITTC-57 friction on the wetted area with a Watanabe form factor, a
 * smooth Froude-number wave term, Savitsky's lift for planing forms, heave and trim from a plain
 * force and moment balance, the flow as the free stream plus thin-ship centreplane sources with
 * their double-body images, waves from those sources (linear Bernoulli plus a Kelvin-wedge
 * train), and a linear open-water propeller model with Holtrop or Blount-Fox factors and a
 * linear actuator disk.
 *
 * Frame: +x forward, +z up, +y to port; SI units, angles in degrees, rotation speed in rpm.
 * The water flows towards -x. Trim is positive bow up; heave is the rise of the CG.
 * Every int return is 0 or a negative code; mc_last_error gives the sentence (per thread).
 */
#include <ctype.h>
#include <math.h>
#include <stdarg.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#if defined(_WIN32)
#define MC_API __declspec(dllexport)
#else
#define MC_API __attribute__((visibility("default")))
#endif

#define MC_ABI_VERSION 9
#define PI 3.14159265358979323846
#define NBIN 64           /* stations of the wetted-beam table */
#define LUMP_X 48         /* source lumps along the hull */
#define LUMP_Z 6          /* source lumps in depth */
#define P_ATM 101325.0
#define P_VAP 1700.0

enum { MC_OK = 0, MC_E_ARG = -1, MC_E_ABI = -2, MC_E_STATE = -3, MC_E_GEOM = -4,
       MC_E_NOSOLN = -5, MC_E_LICENSE = -6, MC_E_NOMEM = -7 };

enum { F_INFEASIBLE = 1, F_KELLER = 2, F_KELLER_SERIES = 4, F_PITCH_BOUND = 8, F_SEARCH_BOUND = 16,
       F_LOW_RN = 32, F_NO_PITCH = 128, F_D_LIMIT = 256, F_EAR_BOUND = 512, F_DISK_MISFIT = 1024 };
enum { FF_OUTSIDE = 1, FF_CLAMPED = 2, FF_INTERSECTS = 4, FF_EMERGED = 8, FF_CLEARANCE = 16,
       FF_TRANSITION = 32 };

typedef struct { uint32_t StructSize; int32_t State, Kind, ExpiryYear, ExpiryMonth, DaysRemaining;
                 uint32_t Serial; int32_t Seats; char Email[128]; } McEntitlement;
typedef struct { uint32_t StructSize, Reserved; double Density, Viscosity, Gravity, Depth; } McEnv;
typedef struct { uint32_t StructSize; int32_t PlaningForm;
                 double WaterlineZ, Displacement, Mass, LengthWl, BeamWl, Draft, WettedArea,
                        WaterplaneArea, Cb, LcbX, VcbZ, LcgX, VcgZ, DeadriseDeg;
                 int32_t HasTransom, Reserved; double BeamTransom; } McHydro;
typedef struct { uint32_t StructSize; int32_t Iterations, FixedAttitude, Reserved;
                 double HeaveM, TrimDeg; } McOpts;
typedef struct { uint32_t StructSize; int32_t Retried;
                 double Speed, FnLength, FnVolume, RFriction, RWave, RViscousPressure,
                        RSectionalPressure, RSpray, RResiduaryExcess, RNssEnvelope, RAir, ROther,
                        RTotal, HeaveM, TrimDeg, PlaningWeight;
                 int32_t HeaveStatus, HeaveInnerIters; double HeaveResidN, HeaveResidFrac;
                 int32_t TrimAtWindowEdge, Reserved;
                 double LiftWeightN, LiftBuoyancyN, LiftDynamicN, LiftDynamicDxM; } McPoint;
typedef struct { uint32_t StructSize; int32_t NProps; double Speed, ResistanceN, HubDepthM, KellerK;
                 int32_t EstimateFactors, OpenStern; double W, T, EtaR; int32_t TModel, Reserved;
                 double HeaveM, TrimDeg, DiskXAftM, DiskZBelowBaseM, DiskYM, ShaftAngleDeg; } McPropCase;
typedef struct { uint32_t StructSize; int32_t Flags, Blades, FactorsMethod, FactorsFlags, Reserved;
                 double DiameterM, PitchRatio, Ear, Rpm, J, Kt, Kq, Eta0, W, T, EtaR, ThrustN, VAdvance,
                        TorqueNm, PowerW, KellerEar, Sigma07, Rn075, TX, TRigid, TZero, TIncl, FnH,
                        DfzPerT, DmyPerT, TransomExcludedM2, DiskDFitM, HubDepthUsedM,
                        DiskCentreX, DiskCentreY, DiskCentreZ, DiskAxisX, DiskAxisY, DiskAxisZ; } McPropPoint;
typedef struct { uint32_t StructSize; int32_t Flags; double MeanAxial, AxialMin, AxialMax, NonUniformity,
                 RadialRms, SwirlRms, CentreX, CentreY, CentreZ, WaterlineZ; } McWake;

/* ---------------------------------------------------------------- errors and small helpers */

static _Thread_local char last_error[512];
static atomic_int token_given;

static int fail(int rc, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(last_error, sizeof last_error, fmt, ap);
    va_end(ap);
    return rc;
}

static int all_finite(const double *v, long n)
{
    for (long i = 0; i < n; i++)
        if (!isfinite(v[i])) return 0;
    return 1;
}

static double clampd(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }
static double sq(double v) { return v * v; }
static double rad(double deg) { return deg * PI / 180.0; }

/* ITTC-57 friction line; very small Reynolds numbers use the value at 1000 */
static double ittc57(double rn)
{
    if (!(rn > 0)) return 0;
    return 0.075 / sq(log10(rn > 1e3 ? rn : 1e3) - 2.0);
}

/* ---------------------------------------------------------------- the hull */

typedef struct {
    int ok;                                   /* the waterline immerses part of the mesh */
    double vol, lcb, vcb, lwl, bwl, draft, wetted, awp, cb, deadrise, btransom, xmid;
    int transom, planing;
} Rest;

typedef struct {
    int nv, nt;
    double *xyz;
    int *tri;
    double rho, nu, g, depth;
    double xmin, xmax, ymax, zmin, zmax;
    int form, has_wl, finalised;
    double zw, sep, lcg, vcg;
    Rest r;
} Hull;

/* Sums over the part of a mesh below z = zw, for the full (mirrored) hull. */
typedef struct {
    double vol, mx, mz, area, awp, sgn;       /* volume and its moments, wetted and waterplane area */
    double wx0, wx1, wy;                      /* waterline cut: x range and largest y */
    double x0, x1, z0, y1;                    /* submerged part: x range, lowest z, largest y */
    int nwl, nsub;
    double bx0, bdx, b[NBIN];                 /* wetted beam per station */
} Wet;

/* Clip triangle (a, b, c) to z <= zw (Sutherland-Hodgman) and fan the part below into t. */
static int clip(const double *a, const double *b, const double *c, double zw, double t[2][3][3])
{
    const double *p[3] = { a, b, c };
    double poly[4][3];
    int n = 0;
    for (int i = 0; i < 3; i++) {
        const double *u = p[i], *v = p[(i + 1) % 3];
        int iu = u[2] <= zw, iv = v[2] <= zw;
        if (iu) memcpy(poly[n++], u, sizeof poly[0]);
        if (iu != iv) {
            double s = (zw - u[2]) / (v[2] - u[2]);
            poly[n][0] = u[0] + s * (v[0] - u[0]);
            poly[n][1] = u[1] + s * (v[1] - u[1]);
            poly[n][2] = zw;
            n++;
        }
    }
    for (int k = 0; k + 2 < n; k++) {
        memcpy(t[k][0], poly[0], sizeof poly[0]);
        memcpy(t[k][1], poly[k + 1], sizeof poly[0]);
        memcpy(t[k][2], poly[k + 2], sizeof poly[0]);
    }
    return n < 3 ? 0 : n - 2;
}

static void cross_tri(const double p[3][3], double *n)
{
    double u[3] = { p[1][0] - p[0][0], p[1][1] - p[0][1], p[1][2] - p[0][2] };
    double v[3] = { p[2][0] - p[0][0], p[2][1] - p[0][1], p[2][2] - p[0][2] };
    n[0] = u[1] * v[2] - u[2] * v[1];
    n[1] = u[2] * v[0] - u[0] * v[2];
    n[2] = u[0] * v[1] - u[1] * v[0];
}

/* Volume by the divergence theorem on (0, 0, z - zw): the waterplane and the centreplane carry
 * no flux, so an open half mesh integrates correctly. Beam stations span [bx0, bx1]. */
static void wet_sums(const double *v, const int *tri, int nt, double zw, double bx0, double bx1, Wet *w)
{
    memset(w, 0, sizeof *w);
    w->wx0 = w->x0 = w->z0 = HUGE_VAL;
    w->wx1 = w->x1 = -HUGE_VAL;
    w->bx0 = bx0;
    w->bdx = bx1 > bx0 ? (bx1 - bx0) / NBIN : 1.0;
    for (int k = 0; k < nt; k++) {
        double t[2][3][3], cr[3];
        int m = clip(v + 3 * tri[3 * k], v + 3 * tri[3 * k + 1], v + 3 * tri[3 * k + 2], zw, t);
        for (int j = 0; j < m; j++) {
            const double (*p)[3] = t[j];
            cross_tri(p, cr);
            double a2 = sqrt(cr[0] * cr[0] + cr[1] * cr[1] + cr[2] * cr[2]);
            if (!(a2 > 1e-300)) continue;
            double nza = 0.5 * cr[2], sx = 0, sg = 0, sxg = 0, sz2 = 0, szz = 0, sy = 0;
            double tx0 = HUGE_VAL, tx1 = -HUGE_VAL;
            for (int i = 0; i < 3; i++) {
                double x = p[i][0], y = p[i][1], z = p[i][2];
                sx += x; sg += z - zw; sxg += x * (z - zw); sz2 += z * z;
                szz += z * p[(i + 1) % 3][2];
                if (x < w->x0) w->x0 = x;
                if (x > w->x1) w->x1 = x;
                if (z < w->z0) w->z0 = z;
                if (y > w->y1) w->y1 = y;
                if (y > sy) sy = y;
                if (x < tx0) tx0 = x;
                if (x > tx1) tx1 = x;
                if (z == zw) {
                    w->nwl++;
                    if (x < w->wx0) w->wx0 = x;
                    if (x > w->wx1) w->wx1 = x;
                    if (y > w->wy) w->wy = y;
                }
            }
            w->vol += nza * sg / 3.0;
            w->mx += nza * (sx * sg + sxg) / 12.0;
            w->mz += nza * ((sz2 + szz) / 6.0 - zw * zw) / 2.0;
            w->area += 0.5 * a2;
            w->awp += nza;
            int ia = (int)floor((tx0 - bx0) / w->bdx), ib = (int)floor((tx1 - bx0) / w->bdx);
            for (int i = ia < 0 ? 0 : ia; i <= ib && i < NBIN; i++)
                if (2 * sy > w->b[i]) w->b[i] = 2 * sy;
            w->nsub++;
        }
    }
    w->sgn = w->vol < 0 ? -1.0 : 1.0;
    w->vol *= 2 * w->sgn;
    w->mx *= 2 * w->sgn;
    w->mz *= 2 * w->sgn;
    w->area *= 2;
    w->awp = 2 * fabs(w->awp);
}

static double beam_at(const Wet *w, double x)
{
    int i = (int)floor((x - w->bx0) / w->bdx);
    return w->b[i < 0 ? 0 : i >= NBIN ? NBIN - 1 : i];
}

/* The segment where a triangle meets the plane x = xc, as (y, z) pairs; 0 if none. */
static int section_segment(const double p[3][3], double xc, double *seg)
{
    int n = 0;
    for (int i = 0; i < 3 && n < 2; i++) {
        const double *u = p[i], *v = p[(i + 1) % 3];
        if ((u[0] - xc) * (v[0] - xc) > 0 || u[0] == v[0]) continue;
        double s = (xc - u[0]) / (v[0] - u[0]);
        seg[2 * n] = u[1] + s * (v[1] - u[1]);
        seg[2 * n + 1] = u[2] + s * (v[2] - u[2]);
        n++;
    }
    return n == 2;
}

/* Rest particulars at the stored waterline: §7 of the stand-in's specification. */
static void rest_compute(const Hull *h, Rest *r)
{
    Wet w;
    memset(r, 0, sizeof *r);
    wet_sums(h->xyz, h->tri, h->nt, h->zw, h->xmin, h->xmax, &w);
    double size = (h->xmax - h->xmin) * (h->zmax - h->zmin) * (h->ymax > 0 ? h->ymax : 1);
    if (w.nsub == 0 || !(w.vol > 1e-12 * size)) return;
    r->ok = 1;
    r->vol = w.vol;
    r->lcb = w.mx / w.vol;
    r->vcb = w.mz / w.vol;
    r->lwl = w.nwl > 1 && w.wx1 > w.wx0 ? w.wx1 - w.wx0 : w.x1 - w.x0;
    r->xmid = w.nwl > 1 && w.wx1 > w.wx0 ? 0.5 * (w.wx0 + w.wx1) : 0.5 * (w.x0 + w.x1);
    r->bwl = w.wy > 0 ? 2 * w.wy : 2 * w.y1;
    r->draft = h->zw - w.z0;
    r->wetted = w.area;
    r->awp = w.awp;
    r->cb = r->lwl > 0 && r->bwl > 0 && r->draft > 0 ? r->vol / (r->lwl * r->bwl * r->draft) : 0;

    /* deadrise from the section at the LCB; transom beam from the aftmost 1 % of Lwl */
    double zk = HUGE_VAL, ymax = 0, zq = HUGE_VAL, xlim = w.x0 + 0.01 * r->lwl, seg[4];
    for (int pass = 0; pass < 2; pass++) {
        double yq = 0.5 * ymax;
        for (int k = 0; k < h->nt; k++) {
            double t[2][3][3];
            const int *f = h->tri + 3 * k;
            int m = clip(h->xyz + 3 * f[0], h->xyz + 3 * f[1], h->xyz + 3 * f[2], h->zw, t);
            for (int j = 0; j < m; j++) {
                if (pass == 0)
                    for (int i = 0; i < 3; i++)
                        if (t[j][i][0] < xlim && 2 * t[j][i][1] > r->btransom) r->btransom = 2 * t[j][i][1];
                if (!section_segment(t[j], r->lcb, seg)) continue;
                if (pass == 0) {
                    zk = fmin(zk, fmin(seg[1], seg[3]));
                    ymax = fmax(ymax, fmax(seg[0], seg[2]));
                } else if ((seg[0] - yq) * (seg[2] - yq) <= 0 && seg[0] != seg[2]) {
                    zq = fmin(zq, seg[1] + (yq - seg[0]) / (seg[2] - seg[0]) * (seg[3] - seg[1]));
                }
            }
        }
    }
    r->deadrise = ymax > 0 && isfinite(zq) && isfinite(zk) ? atan((zq - zk) / (0.5 * ymax)) * 180 / PI : 0;
    r->transom = r->btransom > 0.2 * r->bwl;
    r->planing = h->form == 1 ? 1 : h->form == 2 ? 0
               : (r->transom && r->btransom >= 0.6 * r->bwl && r->deadrise >= 5.0);
}

static void refresh(Hull *h)
{
    if (h->has_wl) rest_compute(h, &h->r);
}

/* Posed vertices: rotate about the CG by the trim (bow up), then lift by the heave. */
static void pose_vertices(const Hull *h, double heave, double trim, double *out)
{
    double c = cos(rad(trim)), s = sin(rad(trim));
    for (int i = 0; i < h->nv; i++) {
        double dx = h->xyz[3 * i] - h->lcg, dz = h->xyz[3 * i + 2] - h->vcg;
        out[3 * i] = h->lcg + dx * c - dz * s;
        out[3 * i + 1] = h->xyz[3 * i + 1];
        out[3 * i + 2] = h->vcg + dx * s + dz * c + heave;
    }
}

static void pose_point(const Hull *h, double heave, double trim, const double *p, double *out)
{
    double c = cos(rad(trim)), s = sin(rad(trim)), dx = p[0] - h->lcg, dz = p[2] - h->vcg;
    out[0] = h->lcg + dx * c - dz * s;
    out[1] = p[1];
    out[2] = h->vcg + dx * s + dz * c + heave;
}

static int check_hull(const Hull *h, int need_final)
{
    if (!h) return fail(MC_E_ARG, "The hull handle is null.");
    if (need_final && !h->finalised)
        return fail(MC_E_STATE, "The hull is not finalised: float it or set its waterline, then finalise it.");
    return MC_OK;
}

/* ---------------------------------------------------------------- licence and versions */

MC_API int mc_abi_version(void) { return MC_ABI_VERSION; }
MC_API const char *mc_version(void) { return "michell_capi stand-in 0.1 (ABI 9)"; }
MC_API const char *mc_last_error(void) { return last_error; }

MC_API int mc_set_client_token(const char *token)
{
    int given = 0;
    for (const char *p = token; p && *p; p++)
        if (!isspace((unsigned char)*p)) { given = 1; break; }
    atomic_store(&token_given, given);
    return MC_OK;
}

MC_API int mc_entitlement_query(McEntitlement *ent)
{
    if (!ent) return fail(MC_E_ARG, "The entitlement record is null.");
    if (ent->StructSize < sizeof *ent) return fail(MC_E_ABI, "The entitlement record is smaller than this library's.");
    uint32_t size = ent->StructSize;
    memset(ent, 0, sizeof *ent);
    ent->StructSize = size;
    /* a signed key cannot be verified here: no key is None, any other key is Malformed */
    ent->State = atomic_load(&token_given) ? 2 : 1;
    return MC_OK;
}

/* ---------------------------------------------------------------- hull life cycle */

MC_API int mc_hull_create(const double *xyz, int nv, const int *tri, int nt, const McEnv *env, void **hull)
{
    if (!hull) return fail(MC_E_ARG, "The hull output pointer is null.");
    *hull = NULL;
    if (!xyz || !tri || !env) return fail(MC_E_ARG, "The vertices, triangles or water record are null.");
    if (nv < 3 || nt < 1) return fail(MC_E_ARG, "A hull needs at least 3 vertices and 1 triangle (got %d and %d).", nv, nt);
    if (env->StructSize < sizeof *env) return fail(MC_E_ABI, "The water record is smaller than this library's.");
    if (!all_finite(xyz, 3L * nv)) return fail(MC_E_ARG, "A vertex coordinate is not a finite number.");
    for (long i = 0; i < 3L * nt; i++)
        if (tri[i] < 0 || tri[i] >= nv) return fail(MC_E_ARG, "Triangle %ld refers to vertex %d, outside 0-%d.", i / 3, tri[i], nv - 1);
    if (!(env->Density > 0) || !(env->Viscosity > 0) || !(env->Gravity > 0) || !(env->Depth >= 0)
        || !all_finite(&env->Density, 4))
        return fail(MC_E_ARG, "The water needs a positive density, viscosity and gravity and a depth of 0 or more.");
    Hull *h = calloc(1, sizeof *h);
    if (!h) return fail(MC_E_NOMEM, "Out of memory for the hull.");
    h->xyz = malloc(sizeof(double) * 3 * (size_t)nv);
    h->tri = malloc(sizeof(int) * 3 * (size_t)nt);
    if (!h->xyz || !h->tri) {
        free(h->xyz); free(h->tri); free(h);
        return fail(MC_E_NOMEM, "Out of memory for the hull's mesh.");
    }
    memcpy(h->xyz, xyz, sizeof(double) * 3 * (size_t)nv);
    memcpy(h->tri, tri, sizeof(int) * 3 * (size_t)nt);
    h->nv = nv; h->nt = nt;
    h->rho = env->Density; h->nu = env->Viscosity; h->g = env->Gravity; h->depth = env->Depth;
    h->xmin = h->zmin = HUGE_VAL; h->xmax = h->zmax = -HUGE_VAL;
    for (int i = 0; i < nv; i++) {
        h->xmin = fmin(h->xmin, xyz[3 * i]); h->xmax = fmax(h->xmax, xyz[3 * i]);
        h->ymax = fmax(h->ymax, xyz[3 * i + 1]);
        h->zmin = fmin(h->zmin, xyz[3 * i + 2]); h->zmax = fmax(h->zmax, xyz[3 * i + 2]);
    }
    if (!(h->xmax > h->xmin) || !(h->zmax > h->zmin)) {
        free(h->xyz); free(h->tri); free(h);
        return fail(MC_E_GEOM, "The mesh has no length or no height.");
    }
    *hull = h;
    return MC_OK;
}

MC_API void mc_hull_destroy(void *hull)
{
    Hull *h = hull;
    if (!h) return;
    free(h->xyz);
    free(h->tri);
    free(h);
}

MC_API int mc_hull_vertex_count(void *hull) { return hull ? ((Hull *)hull)->nv : -1; }

MC_API int mc_hull_float_to_mass(void *hull, double mass, double *waterline)
{
    Hull *h = hull;
    Wet w;
    int rc = check_hull(h, 0);
    if (rc) return rc;
    if (!waterline) return fail(MC_E_ARG, "The waterline output pointer is null.");
    if (!(mass > 0) || !isfinite(mass)) return fail(MC_E_ARG, "The mass must be a positive number of kg.");
    wet_sums(h->xyz, h->tri, h->nt, h->zmax, h->xmin, h->xmax, &w);
    if (h->rho * w.vol < mass)
        return fail(MC_E_NOSOLN, "The hull cannot float %.1f kg: submerged to its top it holds at most %.1f kg.",
                    mass, h->rho * w.vol);
    double lo = h->zmin, hi = h->zmax;
    for (int i = 0; i < 80 && hi - lo > 1e-10 * (h->zmax - h->zmin); i++) {
        double mid = 0.5 * (lo + hi);
        wet_sums(h->xyz, h->tri, h->nt, mid, h->xmin, h->xmax, &w);
        if (h->rho * w.vol < mass) lo = mid; else hi = mid;
    }
    h->zw = 0.5 * (lo + hi);
    h->has_wl = 1;
    refresh(h);
    *waterline = h->zw;
    return MC_OK;
}

MC_API int mc_hull_set_waterline(void *hull, double z)
{
    Hull *h = hull;
    int rc = check_hull(h, 0);
    if (rc) return rc;
    if (!isfinite(z)) return fail(MC_E_ARG, "The waterline height is not a finite number.");
    h->zw = z;
    h->has_wl = 1;
    refresh(h);
    return MC_OK;
}

MC_API int mc_hull_set_form(void *hull, int form)
{
    Hull *h = hull;
    int rc = check_hull(h, 0);
    if (rc) return rc;
    if (form < 0 || form > 2) return fail(MC_E_ARG, "Unknown hull form %d (0 automatic, 1 planing, 2 displacement).", form);
    h->form = form;
    refresh(h);
    return MC_OK;
}

MC_API int mc_hull_set_catamaran(void *hull, double separation)
{
    Hull *h = hull;
    int rc = check_hull(h, 0);
    if (rc) return rc;
    if (!(separation >= 0) || !isfinite(separation)) return fail(MC_E_ARG, "The catamaran spacing must be 0 or more metres.");
    h->sep = separation;
    return MC_OK;
}

MC_API int mc_hull_finalise(void *hull, double lcg, double vcg)
{
    Hull *h = hull;
    int rc = check_hull(h, 0);
    if (rc) return rc;
    if (!h->has_wl) return fail(MC_E_STATE, "The hull has no waterline yet: float it to a mass or set the waterline.");
    if (!isfinite(lcg) || !isfinite(vcg)) return fail(MC_E_ARG, "The centre of gravity is not finite.");
    refresh(h);
    if (!h->r.ok) return fail(MC_E_GEOM, "Nothing of the hull is below the waterline z = %.4f m.", h->zw);
    h->lcg = lcg;
    h->vcg = vcg;
    h->finalised = 1;
    return MC_OK;
}

MC_API int mc_hull_hydrostatics(void *hull, McHydro *o)
{
    const Hull *h = hull;
    int rc = check_hull(h, 0);
    if (rc) return rc;
    if (!o) return fail(MC_E_ARG, "The hydrostatics record is null.");
    if (o->StructSize < sizeof *o) return fail(MC_E_ABI, "The hydrostatics record is smaller than this library's.");
    if (!h->has_wl) return fail(MC_E_STATE, "The hull has no waterline yet: float it to a mass or set the waterline.");
    if (!h->r.ok) return fail(MC_E_GEOM, "Nothing of the hull is below the waterline z = %.4f m.", h->zw);
    const Rest *r = &h->r;
    uint32_t size = o->StructSize;
    memset(o, 0, sizeof *o);
    o->StructSize = size;
    o->PlaningForm = r->planing;
    o->WaterlineZ = h->zw;
    o->Displacement = r->vol;
    o->Mass = h->rho * r->vol;
    o->LengthWl = r->lwl;
    o->BeamWl = r->bwl;
    o->Draft = r->draft;
    o->WettedArea = r->wetted;
    o->WaterplaneArea = r->awp;
    o->Cb = r->cb;
    o->LcbX = r->lcb;
    o->VcbZ = r->vcb;
    o->LcgX = h->finalised ? h->lcg : r->lcb;
    o->VcgZ = h->finalised ? h->vcg : h->zw;
    o->DeadriseDeg = r->deadrise;
    o->HasTransom = r->transom;
    o->BeamTransom = r->btransom;
    return MC_OK;
}

/* ---------------------------------------------------------------- speed point */

typedef struct {
    const Hull *h;
    double V, wp, W;
    double *v;                                /* mesh rotated by the current trim, no heave */
    double pz0, pz1, px0, px1;
} Run;

typedef struct { double B, xB, D, xD, S, Lw, heave, resid; int iters, status; } State;

static double planing_weight(const Hull *h, double V)
{
    if (!h->r.planing) return 0;
    double s = clampd((V / sqrt(h->g * cbrt(h->r.vol)) - 1.0) / 2.0, 0, 1);
    return s * s * (3 - 2 * s);
}

/* Savitsky's lift coefficient on the waterline beam, for the wetted length Lw. */
static double planing_lift(const Hull *h, double V, double wp, double trim, double Lw)
{
    double b = h->r.bwl, tau = trim > 0 ? trim : 0;
    if (!(wp > 0) || !(tau > 0) || !(V > 0) || !(Lw > 0) || !(b > 0)) return 0;
    double lam = Lw / b, cv = V / sqrt(h->g * b);
    double cl0 = pow(tau, 1.1) * (0.012 * sqrt(lam) + 0.0055 * pow(lam, 2.5) / (cv * cv));
    double clb = cl0 - 0.0065 * fmax(h->r.deadrise, 0) * pow(cl0, 0.6);
    return clb > 0 ? wp * 0.5 * h->rho * V * V * b * b * clb : 0;
}

/* The flat-plate chordwise load over the wetted run (peak forward, zero at the transom), nb bins
 * from aft; returns the load's centroid x. */
static double load_shape(const Wet *w, int nb, double *q)
{
    double L = w->x1 - w->x0, sum = 0, mom = 0;
    for (int i = 0; i < nb; i++) {
        double x = w->x0 + (i + 0.5) * L / nb, s = (w->x1 - x) / L;
        double qi = beam_at(w, x) * sqrt((1 - s) / (s + 0.02));
        if (q) q[i] = qi;
        sum += qi;
        mom += qi * x;
    }
    return sum > 0 ? mom / sum : w->x0 + 0.75 * L;
}

static void rotate(Run *u, double trim)
{
    pose_vertices(u->h, 0, trim, u->v);
    u->pz0 = u->px0 = HUGE_VAL;
    u->pz1 = u->px1 = -HUGE_VAL;
    for (int i = 0; i < u->h->nv; i++) {
        u->px0 = fmin(u->px0, u->v[3 * i]); u->px1 = fmax(u->px1, u->v[3 * i]);
        u->pz0 = fmin(u->pz0, u->v[3 * i + 2]); u->pz1 = fmax(u->pz1, u->v[3 * i + 2]);
    }
}

/* Buoyancy and dynamic lift of the rotated mesh lifted by the heave. */
static void at_heave(const Run *u, double trim, double heave, State *s)
{
    const Hull *h = u->h;
    Wet w;
    wet_sums(u->v, h->tri, h->nt, h->zw - heave, u->px0, u->px1, &w);
    s->heave = heave;
    s->B = h->rho * h->g * w.vol;
    s->xB = w.vol > 0 ? w.mx / w.vol : h->lcg;
    s->S = w.area;
    s->Lw = w.nsub ? w.x1 - w.x0 : 0;
    s->D = planing_lift(h, u->V, u->wp, trim, s->Lw);
    s->xD = s->D > 0 ? load_shape(&w, 40, NULL) : h->lcg;
    s->resid = u->W - s->B - s->D;
}

/* Heave at a trim by bisection on B + D = W between fully submerged and fully emerged. */
static void solve_heave(const Run *u, double trim, State *s)
{
    double lo = u->h->zw - u->pz1, hi = u->h->zw - u->pz0, tol = 1e-4 * u->W;
    at_heave(u, trim, lo, s);
    s->iters = 0;
    if (s->resid > 0) { s->status = 2; return; }
    s->status = 1;
    for (int i = 1; i <= 60; i++) {
        at_heave(u, trim, 0.5 * (lo + hi), s);
        s->iters = i;
        if (fabs(s->resid) <= tol) { s->status = 0; return; }
        if (s->resid < 0) lo = s->heave; else hi = s->heave;
    }
}

static double moment(Run *u, double trim, State *s)
{
    rotate(u, trim);
    solve_heave(u, trim, s);
    return s->B * (s->xB - u->h->lcg) + s->D * (s->xD - u->h->lcg);
}

MC_API int mc_solve_point(void *hull, double V, const McOpts *opts, McPoint *o)
{
    const Hull *h = hull;
    int rc = check_hull(h, 1);
    if (rc) return rc;
    if (!opts || !o) return fail(MC_E_ARG, "The options or the point record are null.");
    if (opts->StructSize < sizeof *opts || o->StructSize < sizeof *o)
        return fail(MC_E_ABI, "The options or point record is smaller than this library's.");
    if (!(V >= 0) || !isfinite(V)) return fail(MC_E_ARG, "The speed must be 0 or more m/s.");
    if (opts->FixedAttitude && (!isfinite(opts->HeaveM) || !isfinite(opts->TrimDeg)))
        return fail(MC_E_ARG, "The fixed heave and trim must be finite.");
    const Rest *r = &h->r;
    Run u = { h, V, planing_weight(h, V), h->rho * r->vol * h->g, NULL, 0, 0, 0, 0 };
    u.v = malloc(sizeof(double) * 3 * (size_t)h->nv);
    if (!u.v) return fail(MC_E_NOMEM, "Out of memory for the speed point.");
    State s;
    int edge = 0;
    double trim;
    if (opts->FixedAttitude) {
        trim = opts->TrimDeg;
        rotate(&u, trim);
        at_heave(&u, trim, opts->HeaveM, &s);
        s.iters = 0;
        s.status = 3;
    } else {
        int steps = opts->Iterations > 0 ? opts->Iterations : 40;
        double a = -1, b = 8, ma = moment(&u, a, &s), mb = moment(&u, b, &s);
        if (ma * mb > 0) {
            trim = fabs(ma) < fabs(mb) ? a : b;
            edge = 1;
        } else {
            for (int i = 0; i < steps && b - a > 1e-7; i++) {
                double mid = 0.5 * (a + b), mm = moment(&u, mid, &s);
                if ((mm > 0) == (ma > 0)) { a = mid; ma = mm; } else b = mid;
            }
            trim = 0.5 * (a + b);
        }
        moment(&u, trim, &s);
    }
    free(u.v);

    int H = h->sep > 0 ? 2 : 1;
    double fnl = V / sqrt(h->g * r->lwl), fnv = V / sqrt(h->g * cbrt(r->vol));
    double rf = 0.5 * h->rho * V * V * s.S * ittc57(V * s.Lw / h->nu);
    double k = clampd(-0.095 + 25.6 * r->cb / (sq(r->lwl / r->bwl) * sqrt(r->bwl / r->draft)), 0, 0.5);
    double un = fnl > 0 ? 1.0 / sq(fnl) : HUGE_VAL;
    double hump = un < 1e3 ? 4 * un * un * exp(-0.5 * un) : 0;
    double rw = (1 - u.wp) * h->rho * h->g * r->vol * (r->vol / pow(r->lwl, 3)) * hump;
    if (H == 2) rw *= 1 + exp(-h->sep / (0.25 * r->lwl));

    uint32_t size = o->StructSize;
    memset(o, 0, sizeof *o);
    o->StructSize = size;
    o->Speed = V;
    o->FnLength = fnl;
    o->FnVolume = fnv;
    o->RFriction = H * rf;
    o->RWave = H * rw;
    o->RViscousPressure = H * (1 - u.wp) * k * rf;
    o->RSectionalPressure = H * s.D * tan(rad(trim));
    o->RTotal = o->RFriction + o->RWave + o->RViscousPressure + o->RSectionalPressure;
    o->HeaveM = s.heave;
    o->TrimDeg = trim;
    o->PlaningWeight = u.wp;
    o->HeaveStatus = s.status;
    o->HeaveInnerIters = s.iters;
    o->HeaveResidN = H * s.resid;
    o->HeaveResidFrac = s.resid / u.W;
    o->TrimAtWindowEdge = edge;
    o->LiftWeightN = H * u.W;
    o->LiftBuoyancyN = H * s.B;
    o->LiftDynamicN = H * s.D;
    o->LiftDynamicDxM = s.D > 0 ? s.xD - h->lcg : 0;
    return MC_OK;
}

/* ---------------------------------------------------------------- flow: thin-ship sources */

typedef struct { double x, y, z, m; int real; } Src;
typedef struct { Src *s; int n; double dx, eps; } Field;

/* Centreplane sources m = 2 V n_x A of the posed submerged half mesh (lumped or one per
 * triangle), their double-body images above the waterline and, for a catamaran, the twin's. */
static int build_field(const Hull *h, const double *v, double V, int lump, Field *f)
{
    Wet w;
    double zw = h->zw, cell[LUMP_X * LUMP_Z][4];
    int nb = 0, cap = lump ? LUMP_X * LUMP_Z : 2 * h->nt, copies = (h->sep > 0 ? 4 : 2);
    wet_sums(v, h->tri, h->nt, zw, h->xmin, h->xmax, &w);
    memset(f, 0, sizeof *f);
    f->eps = 0.02 * h->r.lwl;
    if (w.nsub == 0) return MC_OK;
    f->s = malloc(sizeof(Src) * (size_t)cap * copies);
    if (!f->s) return fail(MC_E_NOMEM, "Out of memory for the flow sources.");
    double lx = fmax(w.x1 - w.x0, 1e-9), lz = fmax(zw - w.z0, 1e-9);
    f->dx = lx / LUMP_X;
    memset(cell, 0, sizeof cell);
    for (int k = 0; k < h->nt; k++) {
        double t[2][3][3], cr[3];
        int m = clip(v + 3 * h->tri[3 * k], v + 3 * h->tri[3 * k + 1], v + 3 * h->tri[3 * k + 2], zw, t);
        for (int j = 0; j < m; j++) {
            cross_tri(t[j], cr);
            double a = 0.5 * sqrt(cr[0] * cr[0] + cr[1] * cr[1] + cr[2] * cr[2]);
            double cx = (t[j][0][0] + t[j][1][0] + t[j][2][0]) / 3, cz = (t[j][0][2] + t[j][1][2] + t[j][2][2]) / 3;
            double ms = V * w.sgn * cr[0];
            if (!(a > 0)) continue;
            if (lump) {
                int ix = (int)clampd((cx - w.x0) / lx * LUMP_X, 0, LUMP_X - 1);
                int iz = (int)clampd((zw - cz) / lz * LUMP_Z, 0, LUMP_Z - 1);
                double *c = cell[ix * LUMP_Z + iz];
                c[0] += ms; c[1] += a; c[2] += a * cx; c[3] += a * cz;
            } else {
                f->s[nb++] = (Src){ cx, 0, cz, ms, 1 };
            }
        }
    }
    if (lump)
        for (int c = 0; c < LUMP_X * LUMP_Z; c++)
            if (cell[c][1] > 0) f->s[nb++] = (Src){ cell[c][2] / cell[c][1], 0, cell[c][3] / cell[c][1], cell[c][0], 1 };
    for (int i = 0; i < nb; i++) {
        f->s[nb + i] = f->s[i];
        f->s[nb + i].z = 2 * zw - f->s[i].z;
        f->s[nb + i].real = 0;
    }
    f->n = 2 * nb;
    if (h->sep > 0) {
        for (int i = 0; i < 2 * nb; i++) {
            f->s[2 * nb + i] = f->s[i];
            f->s[2 * nb + i].y = -h->sep;
        }
        f->n = 4 * nb;
    }
    return MC_OK;
}

static void velocity(const Field *f, double V, const double *r, double *u)
{
    u[0] = -V; u[1] = 0; u[2] = 0;
    for (int k = 0; k < f->n; k++) {
        const Src *s = f->s + k;
        double d[3] = { r[0] - s->x, r[1] - s->y, r[2] - s->z };
        double q = d[0] * d[0] + d[1] * d[1] + d[2] * d[2] + f->eps * f->eps;
        double c = s->m / (4 * PI * q * sqrt(q));
        u[0] += c * d[0]; u[1] += c * d[1]; u[2] += c * d[2];
    }
}

static int check_pose(double V, double heave, double trim)
{
    if (!(V >= 0) || !isfinite(V)) return fail(MC_E_ARG, "The speed must be 0 or more m/s.");
    if (!isfinite(heave) || !isfinite(trim)) return fail(MC_E_ARG, "The heave and trim must be finite.");
    return MC_OK;
}

MC_API int mc_hull_posed_vertices(void *hull, double heave, double trim, double *xyz, double *waterline)
{
    const Hull *h = hull;
    int rc = check_hull(h, 1);
    if (rc || (rc = check_pose(0, heave, trim))) return rc;
    if (!xyz || !waterline) return fail(MC_E_ARG, "An output array is null.");
    pose_vertices(h, heave, trim, xyz);
    *waterline = h->zw;
    return MC_OK;
}

/* Velocities at n points of the posed frame; v holds the posed vertices. */
static int flow_points(const Hull *h, double V, const double *v, const double *pts, int n, int lump, double *uvw)
{
    Field f;
    int rc = build_field(h, v, V, lump, &f);
    if (rc) return rc;
    for (int i = 0; i < n; i++) velocity(&f, V, pts + 3 * i, uvw + 3 * i);
    free(f.s);
    return MC_OK;
}

MC_API int mc_hull_flow_at_vertices(void *hull, double V, double heave, double trim,
                                    double *xyz, double *uvw, double *waterline)
{
    const Hull *h = hull;
    int rc = check_hull(h, 1);
    if (rc || (rc = check_pose(V, heave, trim))) return rc;
    if (!xyz || !uvw || !waterline) return fail(MC_E_ARG, "An output array is null.");
    pose_vertices(h, heave, trim, xyz);
    *waterline = h->zw;
    return flow_points(h, V, xyz, xyz, h->nv, 1, uvw);
}

MC_API int mc_flow_at_points(void *hull, double V, double heave, double trim,
                             const double *pts, int n, double *uvw, double *waterline)
{
    const Hull *h = hull;
    int rc = check_hull(h, 1);
    if (rc || (rc = check_pose(V, heave, trim))) return rc;
    if (n < 0 || (n > 0 && (!pts || !uvw))) return fail(MC_E_ARG, "The points or the velocity array are null.");
    if (!all_finite(pts, 3L * n)) return fail(MC_E_ARG, "A point coordinate is not finite.");
    if (waterline) *waterline = h->zw;
    double *v = malloc(sizeof(double) * 3 * (size_t)h->nv);
    if (!v) return fail(MC_E_NOMEM, "Out of memory for the posed hull.");
    pose_vertices(h, heave, trim, v);
    rc = flow_points(h, V, v, pts, n, 1, uvw);
    free(v);
    return rc;
}

/* Elevation above the waterline: linear Bernoulli on the double-body flow plus, behind each
 * real source, a transverse Kelvin train tapered to the 19.47 degree wedge. Each lump's train is
 * averaged over its station length and its depth band, which keeps short waves from aliasing. */
MC_API int mc_wave_elevation(void *hull, double V, double heave, double trim, const double *xs, int nx,
                             const double *ys, int ny, double *z, double *waterline)
{
    const Hull *h = hull;
    int rc = check_hull(h, 1);
    if (rc || (rc = check_pose(V, heave, trim))) return rc;
    if (nx < 0 || ny < 0 || (nx * ny > 0 && (!xs || !ys || !z)) || !waterline)
        return fail(MC_E_ARG, "The grid or its output array is null.");
    if (!all_finite(xs, nx) || !all_finite(ys, ny)) return fail(MC_E_ARG, "A grid coordinate is not finite.");
    *waterline = h->zw;
    if (!(V > 0)) {
        memset(z, 0, sizeof(double) * (size_t)nx * ny);
        return MC_OK;
    }
    double *v = malloc(sizeof(double) * 3 * (size_t)h->nv);
    if (!v) return fail(MC_E_NOMEM, "Out of memory for the posed hull.");
    pose_vertices(h, heave, trim, v);
    Field f;
    rc = build_field(h, v, V, 1, &f);
    free(v);
    if (rc) return rc;
    double k0 = h->g / (V * V), tw = tan(rad(19.47)), band = h->r.draft / LUMP_Z;
    double sx = sin(0.5 * k0 * f.dx) / (0.5 * k0 * f.dx);
    for (int j = 0; j < ny; j++)
        for (int i = 0; i < nx; i++) {
            double r[3] = { xs[i], ys[j], h->zw }, u[3], e;
            velocity(&f, V, r, u);
            e = V / h->g * (u[0] + V);
            for (int k = 0; k < f.n; k++) {
                const Src *s = f.s + k;
                double xi = s->x - xs[i];
                if (!s->real || xi <= 0) continue;
                double taper = 1 - sq(fabs(ys[j] - s->y) / (xi * tw + 1 / k0));
                if (taper <= 0) continue;
                double d = fmax(h->zw - s->z, 0), kb = k0 * band;
                double depth = exp(-k0 * d) * (kb > 1e-6 ? sinh(0.5 * kb) / (0.5 * kb) : 1);
                e += s->m * k0 / (PI * V) * depth * sx * sqrt(2 / (PI * (k0 * xi + 1)))
                   * sin(k0 * xi + PI / 4) * taper;
            }
            z[j * nx + i] = e;
        }
    free(f.s);
    return MC_OK;
}

MC_API int mc_planing_load(void *hull, double V, double heave, double trim, int nb, double *out, int *nout)
{
    const Hull *h = hull;
    int rc = check_hull(h, 1);
    if (rc || (rc = check_pose(V, heave, trim))) return rc;
    if (!out || !nout || nb < 1) return fail(MC_E_ARG, "The load array is null or asks for no bins.");
    *nout = 0;
    double *v = malloc(sizeof(double) * 3 * (size_t)h->nv), px0 = HUGE_VAL, px1 = -HUGE_VAL;
    if (!v) return fail(MC_E_NOMEM, "Out of memory for the posed hull.");
    pose_vertices(h, heave, trim, v);
    for (int i = 0; i < h->nv; i++) { px0 = fmin(px0, v[3 * i]); px1 = fmax(px1, v[3 * i]); }
    Wet w;
    wet_sums(v, h->tri, h->nt, h->zw, px0, px1, &w);
    free(v);
    double wp = planing_weight(h, V), L = w.nsub ? w.x1 - w.x0 : 0;
    double D = planing_lift(h, V, wp, trim, L);
    if (!(D > 0)) return MC_OK;
    double width = L / nb, xc = load_shape(&w, nb, out + 5), sum = 0;
    for (int i = 0; i < nb; i++) sum += out[5 + i] * width;
    for (int i = 0; i < nb; i++) out[5 + i] *= D / sum;
    out[0] = wp;
    out[1] = D;
    out[2] = xc - h->lcg;
    out[3] = w.x0 - h->lcg;
    out[4] = width;
    *nout = 5 + nb;
    return MC_OK;
}

/* ---------------------------------------------------------------- propulsion */

typedef struct {
    const Hull *h;
    const McPropCase *c;
    int Z, perhull, planing, disk, ndisk;
    double V, R, hub;
    double *pv, sgn, xwet;                    /* posed vertices, their orientation, aftmost wetted x */
    double rest[3], cen[3], ax[3], ang, depth, dist, fit;
    double lastD;                             /* the disk block last computed, for this diameter */
    McPropPoint last;
} Prop;

static void ear_range(int Z, double *lo, double *hi)
{
    static const double r[6][2] = { { 0.30, 0.38 }, { 0.35, 0.80 }, { 0.40, 1.00 },
                                    { 0.45, 1.05 }, { 0.50, 0.80 }, { 0.55, 0.85 } };
    *lo = r[Z - 2][0];
    *hi = r[Z - 2][1];
}

static int prop_setup(const Hull *h, const McPropCase *c, int Z, int force_disk, Prop *p)
{
    int rc = check_hull(h, 1);
    if (rc) return rc;
    if (!c) return fail(MC_E_ARG, "The propulsion case is null.");
    if (c->StructSize < sizeof *c) return fail(MC_E_ABI, "The propulsion case is smaller than this library's.");
    if (Z && (Z < 2 || Z > 7)) return fail(MC_E_ARG, "The B-series has 2 to 7 blades, not %d.", Z);
    if (c->NProps < 1) return fail(MC_E_ARG, "At least one propeller is needed.");
    if (!all_finite(&c->Speed, 4) || !all_finite(&c->W, 3) || !all_finite(&c->HeaveM, 6))
        return fail(MC_E_ARG, "A number of the propulsion case is not finite.");
    if (c->Speed < 0 || c->ResistanceN < 0) return fail(MC_E_ARG, "The speed and the resistance must be 0 or more.");
    memset(p, 0, sizeof *p);
    p->h = h; p->c = c; p->Z = Z;
    p->V = c->Speed; p->R = c->ResistanceN; p->hub = c->HubDepthM;
    p->perhull = h->sep > 0 ? c->NProps / 2 : c->NProps;
    if (p->perhull < 1) p->perhull = 1;
    p->planing = h->r.planing;
    p->disk = force_disk || c->TModel == 1;
    p->lastD = NAN;
    if (!p->disk) return MC_OK;

    /* rest centre: below the lowest point, aft of the aftmost point of the mesh at its height */
    double zc = h->zmin - c->DiskZBelowBaseM, xa = HUGE_VAL;
    for (int k = 0; k < 3 * h->nt; k++) {
        const double *u = h->xyz + 3 * h->tri[k], *v = h->xyz + 3 * h->tri[k % 3 == 2 ? k - 2 : k + 1];
        if ((u[2] - zc) * (v[2] - zc) > 0) continue;
        xa = fmin(xa, u[2] == v[2] ? fmin(u[0], v[0]) : u[0] + (zc - u[2]) / (v[2] - u[2]) * (v[0] - u[0]));
    }
    p->rest[0] = (isfinite(xa) ? xa : h->xmin) - c->DiskXAftM;
    p->rest[1] = c->DiskYM;
    p->rest[2] = zc;
    pose_point(h, c->HeaveM, c->TrimDeg, p->rest, p->cen);
    p->ang = rad(c->ShaftAngleDeg + c->TrimDeg);
    p->ax[0] = -cos(p->ang); p->ax[1] = 0; p->ax[2] = -sin(p->ang);
    p->ndisk = p->perhull >= 2 && c->DiskYM != 0 ? 2 : 1;
    p->depth = p->hub = h->zw - p->cen[2];
    if (!(p->pv = malloc(sizeof(double) * 3 * (size_t)h->nv))) return fail(MC_E_NOMEM, "Out of memory for the posed hull.");
    pose_vertices(h, c->HeaveM, c->TrimDeg, p->pv);
    Wet w;
    wet_sums(p->pv, h->tri, h->nt, h->zw, h->xmin, h->xmax, &w);
    p->sgn = w.sgn;
    p->xwet = w.x0;
    p->dist = HUGE_VAL;
    for (int i = 0; i < h->nv; i++) {
        const double *q = p->pv + 3 * i;
        if (q[2] <= h->zw)
            for (int side = -1; side <= 1; side += 2)
                p->dist = fmin(p->dist, sqrt(sq(q[0] - p->cen[0]) + sq(side * q[1] - p->cen[1]) + sq(q[2] - p->cen[2])));
    }
    p->fit = fmax(0, 2 * fmin(p->depth, p->dist) / 1.05);
    return MC_OK;
}

/* Disk pressure at r per newton of the hull's propeller thrust: a smoothed pressure dipole along
 * the slipstream axis, with its image in the free surface of the same sign (a rigid lid) or of
 * the opposite sign (zero pressure). */
static void disk_kp(const Prop *p, double R, const double *r, double *rigid, double *zero)
{
    *rigid = *zero = 0;
    for (int k = 0; k < p->ndisk; k++)
        for (int img = 0; img < 2; img++) {
            double d[3] = { r[0] - p->cen[0], r[1] - (k ? -p->cen[1] : p->cen[1]),
                            r[2] - (img ? 2 * p->h->zw - p->cen[2] : p->cen[2]) };
            double q = d[0] * d[0] + d[1] * d[1] + d[2] * d[2] + 0.25 * R * R;
            double kp = (p->ax[0] * d[0] + (img ? -p->ax[2] : p->ax[2]) * d[2]) / (4 * PI * q * sqrt(q) * p->ndisk);
            *rigid += kp;
            *zero += img ? -kp : kp;
        }
}

/* The virtual disk's thrust deduction for diameter D, with its block of o. */
static double disk_t(Prop *p, double D, McPropPoint *o)
{
    const Hull *h = p->h;
    if (D == p->lastD) {
        memcpy(&o->TX, &p->last.TX, (char *)(&o->DiskAxisZ + 1) - (char *)&o->TX);
        o->FactorsFlags = p->last.FactorsFlags;
        return o->TX + o->TIncl;
    }
    double R = 0.5 * D, F[2][3] = { { 0 } }, M[2] = { 0 }, excl = 0, gz = h->vcg + p->c->HeaveM;
    for (int k = 0; k < h->nt; k++) {
        double t[2][3][3], cr[3];
        int m = clip(p->pv + 3 * h->tri[3 * k], p->pv + 3 * h->tri[3 * k + 1], p->pv + 3 * h->tri[3 * k + 2], h->zw, t);
        for (int j = 0; j < m; j++) {
            cross_tri(t[j], cr);
            double a = 0.5 * sqrt(cr[0] * cr[0] + cr[1] * cr[1] + cr[2] * cr[2]), na[3], cc[3];
            for (int i = 0; i < 3; i++) {
                na[i] = 0.5 * p->sgn * cr[i];
                cc[i] = (t[j][0][i] + t[j][1][i] + t[j][2][i]) / 3;
            }
            if (!(a > 0)) continue;
            if (h->r.transom && fabs(na[0]) > 0.7 * a && cc[0] < p->xwet + 0.02 * h->r.lwl) {
                excl += 2 * a;                /* transom faces, both sides */
                continue;
            }
            for (int side = -1; side <= 1; side += 2) {
                double r[3] = { cc[0], side * cc[1], cc[2] }, kp[2];
                disk_kp(p, R, r, &kp[0], &kp[1]);
                for (int s = 0; s < 2; s++) {
                    F[s][0] -= kp[s] * na[0]; F[s][1] -= kp[s] * side * na[1]; F[s][2] -= kp[s] * na[2];
                    M[s] += kp[s] * ((r[2] - gz) * na[0] - (r[0] - h->lcg) * na[2]);
                }
            }
        }
    }
    int s = p->planing;
    o->TRigid = -F[0][0];
    o->TZero = -F[1][0];
    o->TX = -F[s][0];
    o->TIncl = 1 - cos(p->ang);
    o->FnH = p->depth > 0 ? p->V / sqrt(h->g * p->depth) : NAN;
    o->DfzPerT = F[s][2];
    o->DmyPerT = M[s];
    o->TransomExcludedM2 = excl;
    o->DiskDFitM = p->fit;
    o->HubDepthUsedM = p->depth;
    o->DiskCentreX = p->cen[0]; o->DiskCentreY = p->cen[1]; o->DiskCentreZ = p->cen[2];
    o->DiskAxisX = p->ax[0]; o->DiskAxisY = p->ax[1]; o->DiskAxisZ = p->ax[2];
    o->FactorsFlags = (R > p->depth ? FF_EMERGED : 0) | (R > p->dist ? FF_INTERSECTS : p->dist - R < 0.05 * R ? FF_CLEARANCE : 0)
                    | (o->FnH > 0.5 && o->FnH < 2 ? FF_TRANSITION : 0);
    p->lastD = D;
    p->last = *o;
    return o->TX + o->TIncl;
}

/* w, t and eta_R into o (Given, Blount-Fox, Holtrop twin, open stern or single screw); tdisk is
 * the virtual disk's t, NaN without one. */
static void factors(const Prop *p, double D, double PD, double ear, double tdisk, McPropPoint *o)
{
    const Rest *r = &p->h->r;
    double cb = r->cb, lcb = 100 * (r->lcb - r->xmid) / r->lwl, w, t, e;
    double k = clampd(-0.095 + 25.6 * cb / (sq(r->lwl / r->bwl) * sqrt(r->bwl / r->draft)), 0, 0.5);
    double cv = (1 + k) * ittc57(p->V * r->lwl / p->h->nu), dbt = D / sqrt(r->bwl * r->draft);
    int method, flags = o->FactorsFlags & ~(FF_OUTSIDE | FF_CLAMPED);
    if (!p->c->EstimateFactors) {
        method = 5; w = p->c->W; t = p->c->T; e = p->c->EtaR;
    } else {
        if (p->planing) {
            double f = p->V / sqrt(p->h->g * cbrt(r->vol));
            if (f < 1 || f > 4) flags |= FF_OUTSIDE;
            f = clampd(f, 1, 4);
            method = 3; w = 0.02 + 0.01 * (f - 1); t = 0.04 + 0.02 * (f - 1); e = 0.95;
        } else if (p->perhull >= 2) {
            method = 2;
            w = 0.3095 * cb + 10 * cv * cb - 0.23 * dbt;
            t = 0.325 * cb - 0.1885 * dbt;
            e = 0.9737 + 0.111 * (cb - 0.0225 * lcb) - 0.06325 * PD;
        } else if (p->c->OpenStern) {
            method = 4; w = 0.3 * cb + 10 * cv * cb - 0.1; t = 0.1; e = 0.98;
        } else {
            method = 1; w = 0.5 * cb - 0.05; t = 0.6 * w;
            e = 0.9922 - 0.05908 * ear + 0.07424 * (cb - 0.0225 * lcb);
        }
        if (!isnan(tdisk)) { method = 6; t = tdisk; }
        if (w != clampd(w, 0, 0.6) || t != clampd(t, 0, 0.5) || e != clampd(e, 0.85, 1.15)) flags |= FF_CLAMPED;
        w = clampd(w, 0, 0.6); t = clampd(t, 0, 0.5); e = clampd(e, 0.85, 1.15);
    }
    o->W = w; o->T = t; o->EtaR = e;
    o->FactorsMethod = method;
    o->FactorsFlags = flags;
}

/* Open water, linear in J (B-series-like, not the Wageningen polynomials). */
static double kt_of(double J, double PD, double ear)
{
    return (0.5 * PD - 0.05) * (1 + 0.1 * (ear - 0.55)) * (1 - J / (1.05 * PD + 0.05));
}

static double kq_of(double J, double PD, double ear, int Z)
{
    return (0.085 * PD - 0.015) * (1 + 0.25 * (ear - 0.55)) * (1 + 0.03 * (Z - 4)) * (1 - J / (1.05 * PD + 0.15));
}

static double sigma_p(const Prop *p) { return P_ATM + p->h->rho * p->h->g * p->hub - P_VAP; }
static double thrust1(const Prop *p, double t) { return p->R / ((1 - t) * p->c->NProps); }
static double keller(const Prop *p, double D, double T1) { return (1.3 + 0.3 * p->Z) * T1 / (sigma_p(p) * D * D) + p->c->KellerK; }

static void blank(McPropPoint *o, int Z)
{
    uint32_t size = o->StructSize;
    memset(o, 0, sizeof *o);
    o->StructSize = size;
    o->Blades = Z;
    for (double *d = &o->DiameterM; d <= &o->DiskAxisZ; d++) *d = NAN;
}

/* The rest of an operating point from D, P/D, EAR, J and the factors already in o. */
static void finish(const Prop *p, double D, double PD, double ear, double J, McPropPoint *o)
{
    double rho = p->h->rho, VA = p->V * (1 - o->W), T1 = thrust1(p, o->T), n = VA / (J * D);
    o->DiameterM = D; o->PitchRatio = PD; o->Ear = ear; o->J = J;
    o->Kt = kt_of(J, PD, ear);
    o->Kq = kq_of(J, PD, ear, p->Z);
    o->Eta0 = J * o->Kt / (2 * PI * o->Kq);
    o->Rpm = 60 * n;
    o->ThrustN = T1;
    o->VAdvance = VA;
    o->TorqueNm = o->Kq * rho * n * n * pow(D, 5) / o->EtaR;     /* per shaft */
    o->PowerW = p->c->NProps * 2 * PI * n * o->TorqueNm;        /* all propellers */
    o->KellerEar = keller(p, D, T1);
    o->Sigma07 = sigma_p(p) / (0.5 * rho * (VA * VA + sq(0.7 * PI * n * D)));
    o->Rn075 = 2.073 * ear * D / p->Z * sqrt(VA * VA + sq(0.75 * PI * n * D)) / p->h->nu;
    o->Flags |= (ear < o->KellerEar ? F_KELLER : 0) | (o->Rn075 < 2e6 ? F_LOW_RN : 0);
}

static int check_point(const McPropPoint *o)
{
    if (!o) return fail(MC_E_ARG, "The propeller record is null.");
    if (o->StructSize < sizeof *o) return fail(MC_E_ABI, "The propeller record is smaller than this library's.");
    return MC_OK;
}

MC_API int mc_prop_operate(void *hull, const McPropCase *c, int Z, double D, double PD, double ear, McPropPoint *o)
{
    Prop p;
    int rc = check_point(o);
    if (rc) return rc;
    if (!(D > 0) || !(PD > 0) || !(ear > 0) || !isfinite(D + PD + ear))
        return fail(MC_E_ARG, "The diameter, pitch ratio and blade area ratio must be positive.");
    if ((rc = prop_setup(hull, c, Z, 0, &p))) return rc;
    blank(o, Z);
    o->DiameterM = D; o->PitchRatio = PD; o->Ear = ear;
    factors(&p, D, PD, ear, p.disk ? disk_t(&p, D, o) : NAN, o);
    free(p.pv);
    double VA = p.V * (1 - o->W), T1 = thrust1(&p, o->T), J0 = 1.05 * PD + 0.05, lo = 0.05, hi = J0;
    o->ThrustN = T1; o->VAdvance = VA; o->KellerEar = keller(&p, D, T1);
    if (p.disk && D > p.fit) o->Flags |= F_DISK_MISFIT;
    if (!(VA > 0) || !(T1 > 0)) { o->Flags |= F_INFEASIBLE; return MC_OK; }
    double target = T1 / (p.h->rho * D * D * VA * VA);          /* Kt/J^2 falls with J */
    if (J0 <= lo || kt_of(lo, PD, ear) / (lo * lo) < target) { o->Flags |= F_INFEASIBLE | F_SEARCH_BOUND; return MC_OK; }
    for (int i = 0; i < 100; i++) {
        double J = 0.5 * (lo + hi);
        if (kt_of(J, PD, ear) / (J * J) > target) lo = J; else hi = J;
    }
    finish(&p, D, PD, ear, 0.5 * (lo + hi), o);
    return MC_OK;
}

/* One design candidate at n rev/s and diameter D: 0 if usable, else the flag saying why not. */
static int candidate(Prop *p, double n, double D, double dmax, int check_j, McPropPoint *o)
{
    double lo = 0.5, hi = 1.4, elo, ehi;
    blank(o, p->Z);
    if (dmax > 0 && D > dmax * (1 + 1e-9)) return F_D_LIMIT;
    if (p->disk && D > p->fit) return F_DISK_MISFIT;
    double td = p->disk ? disk_t(p, D, o) : NAN;
    factors(p, D, 1.0, 0.55, td, o);
    double T1 = thrust1(p, o->T), J = p->V * (1 - o->W) / (n * D), target = T1 / (p->h->rho * n * n * pow(D, 4));
    if (check_j && (J < 0.05 || J > 1.8)) return F_SEARCH_BOUND;
    ear_range(p->Z, &elo, &ehi);
    double kel = keller(p, D, T1), ear = clampd(kel, elo, ehi);
    if (kel > ehi) return F_KELLER_SERIES;
    if (!(T1 > 0) || kt_of(J, lo, ear) > target || kt_of(J, hi, ear) < target) return F_NO_PITCH;
    for (int i = 0; i < 60; i++) {                              /* Kt rises with P/D */
        double PD = 0.5 * (lo + hi);
        if (kt_of(J, PD, ear) < target) lo = PD; else hi = PD;
    }
    factors(p, D, 0.5 * (lo + hi), ear, td, o);
    finish(p, D, 0.5 * (lo + hi), ear, J, o);
    return 0;
}

/* The least-power candidate over J = 0.05-1.8: at a fixed rpm (D from J) or a fixed D (rpm from J). */
static int design(void *hull, const McPropCase *c, int Z, double rpm, double dmax, McPropPoint *o)
{
    Prop p;
    McPropPoint cur = { sizeof cur }, best = { sizeof best };
    int rc = check_point(o), have = 0, why = 0, fixed_d = !(rpm > 0);
    double elo, ehi;
    if (rc || (rc = prop_setup(hull, c, Z, 0, &p))) return rc;
    for (int k = 0; k <= 175 + (dmax > 0 && !fixed_d); k++) {
        double J = 0.05 + 0.01 * k, D = dmax, n = rpm / 60;
        if (k == 176) {
            rc = candidate(&p, n, dmax, dmax, 1, &cur);          /* the largest diameter allowed */
        } else if (fixed_d) {
            factors(&p, D, 1.0, 0.55, NAN, &cur);
            rc = candidate(&p, p.V * (1 - cur.W) / (J * D), D, dmax, 0, &cur);
        } else {
            D = p.V / (n * J);
            for (int it = 0; it < 3; it++) {                    /* w may depend on D */
                factors(&p, D, 1.0, 0.55, NAN, &cur);
                D = p.V * (1 - cur.W) / (n * J);
            }
            rc = candidate(&p, n, D, dmax, 0, &cur);
        }
        why |= rc & (F_KELLER_SERIES | F_NO_PITCH | F_DISK_MISFIT);
        if (!rc && isfinite(cur.PowerW) && (!have || cur.PowerW < best.PowerW)) { best = cur; have = 1; }
    }
    free(p.pv);
    uint32_t size = o->StructSize;
    if (!have) {
        blank(o, Z);
        o->Flags = F_INFEASIBLE | why;
        o->DiameterM = dmax > 0 ? dmax : NAN;
        return MC_OK;
    }
    *o = best;
    o->StructSize = size;
    ear_range(Z, &elo, &ehi);
    if (o->J < 0.05 + 1e-6 || o->J > 1.8 - 1e-6) o->Flags |= F_SEARCH_BOUND;
    if (dmax > 0 && o->DiameterM >= 0.995 * dmax) o->Flags |= F_D_LIMIT;
    if (o->PitchRatio < 0.505 || o->PitchRatio > 1.395) o->Flags |= F_PITCH_BOUND;
    if (o->Ear > 0.97 * ehi) o->Flags |= F_EAR_BOUND;            /* cavitation sets the design */
    return MC_OK;
}

MC_API int mc_prop_design_rpm(void *hull, const McPropCase *c, int Z, double rpm, double dmax, McPropPoint *o)
{
    if (!(rpm > 0) || !isfinite(rpm) || !(dmax >= 0) || !isfinite(dmax))
        return fail(MC_E_ARG, "The rpm must be positive and the largest diameter 0 (none) or more.");
    return design(hull, c, Z, rpm, dmax, o);
}

MC_API int mc_prop_design_diameter(void *hull, const McPropCase *c, int Z, double dmax, McPropPoint *o)
{
    if (!(dmax > 0) || !isfinite(dmax)) return fail(MC_E_ARG, "The diameter must be positive.");
    return design(hull, c, Z, 0, dmax, o);
}

MC_API int mc_prop_disk_pressure(void *hull, const McPropCase *c, double D, const double *xyz, int n,
                                 double *kp, double *centre)
{
    Prop p;
    int rc;
    if (!(D > 0) || !isfinite(D)) return fail(MC_E_ARG, "The diameter must be positive.");
    if (n < 0 || (n > 0 && (!xyz || !kp)) || !centre) return fail(MC_E_ARG, "The points or the outputs are null.");
    if (!all_finite(xyz, 3L * n)) return fail(MC_E_ARG, "A point coordinate is not finite.");
    if ((rc = prop_setup(hull, c, 0, 1, &p))) return rc;
    for (int i = 0; i < n; i++) {
        double rigid, zero;
        disk_kp(&p, 0.5 * D, xyz + 3 * i, &rigid, &zero);
        kp[i] = p.planing ? zero : rigid;
    }
    memcpy(centre, p.rest, sizeof p.rest);
    free(p.pv);
    return MC_OK;
}

/* The hull's flow across the propeller disc, as fractions of the speed. */
MC_API int mc_propeller_wake(void *hull, double V, double heave, double trim, const double *cref, double dhub,
                             double dprop, int nr, int nth, int local, double *axial, double *radial,
                             double *tangential, McWake *wk)
{
    const Hull *h = hull;
    int rc = check_hull(h, 1);
    if (rc || (rc = check_pose(V, heave, trim))) return rc;
    if (!(V > 0)) return fail(MC_E_ARG, "The wake needs a positive speed.");
    if (!cref || !all_finite(cref, 3) || !(dhub >= 0) || !(dprop > dhub) || !isfinite(dprop) || nr < 2 || nth < 3)
        return fail(MC_E_ARG, "The disc needs a finite centre, 0 <= hub < diameter, 2+ radii and 3+ angles.");
    if (!axial || !radial || !tangential || !wk) return fail(MC_E_ARG, "An output array is null.");
    if (wk->StructSize < sizeof *wk) return fail(MC_E_ABI, "The wake record is smaller than this library's.");
    double *v = malloc(sizeof(double) * 3 * (size_t)h->nv), c[3];
    Field f;
    if (!v) return fail(MC_E_NOMEM, "Out of memory for the posed hull.");
    pose_vertices(h, heave, trim, v);
    pose_point(h, heave, trim, cref, c);
    rc = build_field(h, v, V, !local, &f);
    free(v);
    if (rc) return rc;
    double sw = 0, sa = 0, sr = 0, st = 0, amin = HUGE_VAL, amax = -HUGE_VAL;
    int bad = 0;
    for (int i = 0; i < nr; i++)
        for (int j = 0; j < nth; j++) {
            int k = i * nth + j;
            double r = 0.5 * dhub + 0.5 * (dprop - dhub) * i / (nr - 1), th = 2 * PI * j / nth;
            double pt[3] = { c[0], c[1] + r * sin(th), c[2] + r * cos(th) }, u[3];
            velocity(&f, V, pt, u);
            axial[k] = -u[0] / V;
            radial[k] = (u[1] * sin(th) + u[2] * cos(th)) / V;
            tangential[k] = (u[1] * cos(th) - u[2] * sin(th)) / V;
            bad |= !isfinite(axial[k]) || !isfinite(radial[k]) || !isfinite(tangential[k]);
            sw += r; sa += r * axial[k]; sr += sq(radial[k]); st += sq(tangential[k]);
            amin = fmin(amin, axial[k]); amax = fmax(amax, axial[k]);
        }
    free(f.s);
    uint32_t size = wk->StructSize;
    memset(wk, 0, sizeof *wk);
    wk->StructSize = size;
    wk->MeanAxial = sa / sw;
    wk->AxialMin = amin;
    wk->AxialMax = amax;
    wk->NonUniformity = (amax - amin) / wk->MeanAxial;
    wk->RadialRms = sqrt(sr / (nr * nth));
    wk->SwirlRms = sqrt(st / (nr * nth));
    wk->CentreX = c[0]; wk->CentreY = c[1]; wk->CentreZ = c[2];
    wk->WaterlineZ = h->zw;
    wk->Flags = (c[2] + 0.5 * dprop > h->zw ? 1 : 0) | (bad ? 2 : 0);
    return MC_OK;
}
