/*
 * michell_capi.c: a stand-in for QuickWake's native engine michell_capi.
 *
 * It is not the real solver. Every result is a plain computation from the mesh and the arguments:
 * hydrostatics by integrating the triangles below the waterline (the mesh is a half hull on y >= 0,
 * mirrored), ITTC-57 friction on the wetted area with a Watanabe form factor, a smooth Froude-number
 * wave term, Savitsky's lift for planing forms, heave and trim from a plain force and moment
 * balance, the flow as the free stream plus thin-ship centreplane sources with their double-body
 * images, waves from those sources (linear Bernoulli plus a Kelvin-wedge train), and a linear
 * open-water propeller model with Holtrop or Blount-Fox factors and a linear actuator disk.
 *
 * Frame: +x forward, +z up, +y to port; SI units, angles in degrees, rotation speed in rpm. The
 * water flows towards -x. Trim is positive bow up; heave is the rise of the CG. Every int return is
 * 0 or a negative code, with a sentence for mc_last_error (kept per thread).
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

#define PI 3.14159265358979323846
#define LUMP_X 48                   /* source lumps along the hull ... */
#define LUMP_Z 6                    /* ... and in depth */

/* -6 (licence) is never returned: nothing here checks a licence */
enum { MC_OK = 0, MC_E_ARG = -1, MC_E_ABI = -2, MC_E_STATE = -3, MC_E_GEOM = -4, MC_E_NOSOLN = -5, MC_E_NOMEM = -7 };
enum { F_INFEASIBLE = 1, F_KELLER = 2, F_KELLER_SERIES = 4, F_PITCH_BOUND = 8, F_SEARCH_BOUND = 16,
       F_LOW_RN = 32, F_NO_PITCH = 128, F_D_LIMIT = 256, F_EAR_BOUND = 512, F_DISK_MISFIT = 1024 };
enum { FF_OUTSIDE = 1, FF_CLAMPED = 2, FF_INTERSECTS = 4, FF_EMERGED = 8, FF_CLEARANCE = 16, FF_TRANSITION = 32 };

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

#define TRY(call) do { int rc_ = (call); if (rc_) return rc_; } while (0)
#define CHECK_SIZE(p, what) \
    if ((p)->StructSize < sizeof *(p)) return fail(MC_E_ABI, "The " what " record is smaller than this library's.")
#define CLEAR(p) \
    do { uint32_t size_ = (p)->StructSize; memset((p), 0, sizeof *(p)); (p)->StructSize = size_; } while (0)

static int all_finite(const double *v, long n)
{
    for (long i = 0; i < n; i++)
        if (!isfinite(v[i])) return 0;
    return 1;
}

static double clampd(double v, double lo, double hi) { return v < lo ? lo : v > hi ? hi : v; }
static double sq(double v) { return v * v; }
static double rad(double deg) { return deg * PI / 180.0; }

/* ITTC-57 friction line; Reynolds numbers below 1000 use the value at 1000 */
static double ittc57(double rn) { return rn > 0 ? 0.075 / sq(log10(fmax(rn, 1e3)) - 2.0) : 0; }

/* ---------------------------------------------------------------- geometry */

typedef struct {                    /* particulars at rest, per (demi)hull */
    int ok, transom, planing;
    double vol, lcb, vcb, lwl, bwl, draft, wetted, awp, cb, k, deadrise, btransom, xmid;
} Rest;

typedef struct {
    int nv, nt, form, has_wl, finalised, *tri;
    double *xyz, rho, nu, g, xmin, xmax, ymax, zmin, zmax, zw, sep, lcg, vcg;
    Rest r;
} Hull;

typedef struct {                    /* sums over the part of a mesh below zw, for the full hull */
    int nwl, nsub;
    double vol, mx, mz, area, awp, sgn;   /* volume, its moments, wetted and waterplane areas */
    double wx0, wx1, wy;                  /* waterline cut: x range and largest y */
    double x0, x1, z0, y1;                /* submerged part: x range, lowest z, largest y */
} Wet;

/* The part of face f of the vertices v with z <= zw (Sutherland-Hodgman), fanned into t. */
static int clip(const double *v, const int *f, double zw, double t[2][3][3])
{
    const double *p[3] = { v + 3 * f[0], v + 3 * f[1], v + 3 * f[2] };
    double poly[4][3];
    int n = 0;
    for (int i = 0; i < 3; i++) {
        const double *a = p[i], *b = p[(i + 1) % 3];
        if (a[2] <= zw) memcpy(poly[n++], a, sizeof poly[0]);
        if ((a[2] <= zw) != (b[2] <= zw)) {
            double s = (zw - a[2]) / (b[2] - a[2]);
            poly[n][0] = a[0] + s * (b[0] - a[0]); poly[n][1] = a[1] + s * (b[1] - a[1]); poly[n++][2] = zw;
        }
    }
    for (int k = 0; k + 2 < n; k++) {
        memcpy(t[k][0], poly[0], sizeof poly[0]);
        memcpy(t[k][1], poly[k + 1], sizeof poly[0]);
        memcpy(t[k][2], poly[k + 2], sizeof poly[0]);
    }
    return n < 3 ? 0 : n - 2;
}

/* A triangle's area; n gets twice its area vector (in the mesh's own orientation), c its centroid. */
static double tri_geom(double p[3][3], double *n, double *c)
{
    double u[3], v[3];
    for (int i = 0; i < 3; i++) {
        u[i] = p[1][i] - p[0][i]; v[i] = p[2][i] - p[0][i];
        c[i] = (p[0][i] + p[1][i] + p[2][i]) / 3;
    }
    n[0] = u[1] * v[2] - u[2] * v[1]; n[1] = u[2] * v[0] - u[0] * v[2]; n[2] = u[0] * v[1] - u[1] * v[0];
    return 0.5 * sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
}

/* Volume and its moments by the divergence theorem on (0, 0, z - zw) and its moments: the
 * waterplane and the centreplane carry no flux, so an open half mesh integrates correctly.
 * Exact triangle rules: integral of f g = A/12 (sum f sum g + sum f g), of z^2 = A/6 (sum z^2 + pairs). */
static void wet_sums(const Hull *h, const double *v, double zw, Wet *w)
{
    memset(w, 0, sizeof *w);
    w->wx0 = w->x0 = w->z0 = HUGE_VAL;
    w->wx1 = w->x1 = -HUGE_VAL;
    for (int k = 0; k < h->nt; k++) {
        double t[2][3][3], n[3], c[3];
        int m = clip(v, h->tri + 3 * k, zw, t);
        for (int j = 0; j < m; j++) {
            double a = tri_geom(t[j], n, c), nza = 0.5 * n[2], sx = 0, sg = 0, sxg = 0, sz2 = 0;
            if (!(a > 0)) continue;
            for (int i = 0; i < 3; i++) {
                double x = t[j][i][0], y = t[j][i][1], z = t[j][i][2];
                sx += x; sg += z - zw; sxg += x * (z - zw); sz2 += z * z + z * t[j][(i + 1) % 3][2];
                w->x0 = fmin(w->x0, x); w->x1 = fmax(w->x1, x); w->z0 = fmin(w->z0, z); w->y1 = fmax(w->y1, y);
                if (z == zw) { w->nwl++; w->wx0 = fmin(w->wx0, x); w->wx1 = fmax(w->wx1, x); w->wy = fmax(w->wy, y); }
            }
            w->vol += nza * sg / 3.0;
            w->mx += nza * (sx * sg + sxg) / 12.0;
            w->mz += nza * (sz2 / 6.0 - zw * zw) / 2.0;
            w->area += a;
            w->awp += nza;
            w->nsub++;
        }
    }
    w->sgn = w->vol < 0 ? -1.0 : 1.0;       /* the mesh's orientation: outward normals are sgn n */
    w->vol *= 2 * w->sgn; w->mx *= 2 * w->sgn; w->mz *= 2 * w->sgn;
    w->area *= 2; w->awp = 2 * fabs(w->awp);
}

/* Deadrise at the LCB section: the bottom's rise from the keel out to a quarter of the waterline
 * beam. Transom beam: the beam of the aftmost 1 % of the waterline length. */
static void rest_shape(const Hull *h, Rest *r, double xaft)
{
    double zk = HUGE_VAL, zq = HUGE_VAL, yq = 0.25 * r->bwl;
    for (int k = 0; k < h->nt; k++) {
        double t[2][3][3], s[4];
        int m = clip(h->xyz, h->tri + 3 * k, h->zw, t);
        for (int j = 0; j < m; j++) {
            int ns = 0;
            for (int i = 0; i < 3; i++) {
                const double *u = t[j][i], *v = t[j][(i + 1) % 3];
                if (u[0] < xaft + 0.01 * r->lwl) r->btransom = fmax(r->btransom, 2 * u[1]);
                if (ns == 2 || (u[0] - r->lcb) * (v[0] - r->lcb) > 0 || u[0] == v[0]) continue;
                double f = (r->lcb - u[0]) / (v[0] - u[0]);
                s[2 * ns] = u[1] + f * (v[1] - u[1]); s[2 * ns + 1] = u[2] + f * (v[2] - u[2]);
                ns++;
            }
            if (ns < 2) continue;           /* s: the section's segment (y, z) in this triangle */
            zk = fmin(zk, fmin(s[1], s[3]));
            if ((s[0] - yq) * (s[2] - yq) <= 0 && s[0] != s[2])
                zq = fmin(zq, s[1] + (yq - s[0]) / (s[2] - s[0]) * (s[3] - s[1]));
        }
    }
    r->deadrise = yq > 0 && isfinite(zq) && isfinite(zk) ? atan((zq - zk) / yq) * 180 / PI : 0;
}

static void rest_compute(Hull *h)
{
    Rest *r = &h->r;
    Wet w;
    memset(r, 0, sizeof *r);
    if (!h->has_wl) return;
    wet_sums(h, h->xyz, h->zw, &w);
    if (w.nsub == 0 || !(w.vol > 1e-12 * (h->xmax - h->xmin) * (h->zmax - h->zmin) * fmax(h->ymax, 1e-3))) return;
    int cut = w.nwl > 1 && w.wx1 > w.wx0;
    r->ok = 1;
    r->vol = w.vol; r->lcb = w.mx / w.vol; r->vcb = w.mz / w.vol;
    r->lwl = cut ? w.wx1 - w.wx0 : w.x1 - w.x0;
    r->xmid = cut ? 0.5 * (w.wx0 + w.wx1) : 0.5 * (w.x0 + w.x1);
    r->bwl = w.wy > 0 ? 2 * w.wy : 2 * w.y1;
    r->draft = h->zw - w.z0;
    r->wetted = w.area; r->awp = w.awp;
    r->cb = r->lwl > 0 && r->bwl > 0 && r->draft > 0 ? r->vol / (r->lwl * r->bwl * r->draft) : 0;
    r->k = r->cb > 0 ? clampd(-0.095 + 25.6 * r->cb / (sq(r->lwl / r->bwl) * sqrt(r->bwl / r->draft)), 0, 0.5) : 0;
    rest_shape(h, r, w.x0);
    r->transom = r->btransom > 0.2 * r->bwl;
    r->planing = h->form == 1 ? 1 : h->form == 2 ? 0 : r->transom && r->btransom >= 0.6 * r->bwl && r->deadrise >= 5.0;
}

/* The posed frame: rotate about the CG by the trim (bow up), then lift by the heave. */
static void pose(const Hull *h, double heave, double trim, const double *p, int n, double *out)
{
    double c = cos(rad(trim)), s = sin(rad(trim));
    for (int i = 0; i < n; i++) {
        double dx = p[3 * i] - h->lcg, dz = p[3 * i + 2] - h->vcg, y = p[3 * i + 1];
        out[3 * i] = h->lcg + dx * c - dz * s;
        out[3 * i + 1] = y;
        out[3 * i + 2] = h->vcg + dx * s + dz * c + heave;
    }
}

/* The hull's vertices posed, in a new array (NULL when out of memory, with the error set). */
static double *posed(const Hull *h, double heave, double trim)
{
    double *v = malloc(sizeof(double) * 3 * (size_t)h->nv);
    if (!v) fail(MC_E_NOMEM, "Out of memory for the posed hull.");
    else pose(h, heave, trim, h->xyz, h->nv, v);
    return v;
}

static int check_hull(const Hull *h, int need_final)
{
    if (!h) return fail(MC_E_ARG, "The hull handle is null.");
    if (need_final && !h->finalised)
        return fail(MC_E_STATE, "The hull is not finalised: float it or set its waterline, then finalise it.");
    return MC_OK;
}

static int check_pose(const Hull *h, double V, double heave, double trim)
{
    TRY(check_hull(h, 1));
    if (!(V >= 0) || !isfinite(V)) return fail(MC_E_ARG, "The speed must be 0 or more m/s.");
    if (!isfinite(heave) || !isfinite(trim)) return fail(MC_E_ARG, "The heave and trim must be finite.");
    return MC_OK;
}

/* ---------------------------------------------------------------- versions and licence */

MC_API int mc_abi_version(void) { return 9; }
MC_API const char *mc_version(void) { return "michell_capi stand-in 0.1 (ABI 9)"; }
MC_API const char *mc_last_error(void) { return last_error; }

/* Only whether a key was given is kept. */
MC_API int mc_set_client_token(const char *token)
{
    int given = 0;
    for (const char *p = token; p && *p && !given; p++) given = !isspace((unsigned char)*p);
    atomic_store(&token_given, given);
    return MC_OK;
}

/* A signed key cannot be verified here: no key is None (1), any other key is Malformed (2). */
MC_API int mc_entitlement_query(McEntitlement *ent)
{
    if (!ent) return fail(MC_E_ARG, "The entitlement record is null.");
    CHECK_SIZE(ent, "entitlement");
    CLEAR(ent);
    ent->State = atomic_load(&token_given) ? 2 : 1;
    return MC_OK;
}

/* ---------------------------------------------------------------- hull life cycle */

MC_API int mc_hull_create(const double *xyz, int nv, const int *tri, int nt, const McEnv *env, void **hull)
{
    if (!hull) return fail(MC_E_ARG, "The hull output pointer is null.");
    *hull = NULL;
    if (!xyz || !tri || !env) return fail(MC_E_ARG, "The vertices, triangles or water record are null.");
    if (nv < 3 || nt < 1)
        return fail(MC_E_ARG, "A hull needs at least 3 vertices and 1 triangle (got %d and %d).", nv, nt);
    CHECK_SIZE(env, "water");
    if (!all_finite(xyz, 3L * nv)) return fail(MC_E_ARG, "A vertex coordinate is not a finite number.");
    for (long i = 0; i < 3L * nt; i++)
        if (tri[i] < 0 || tri[i] >= nv)
            return fail(MC_E_ARG, "Triangle %ld refers to vertex %d, outside 0-%d.", i / 3, tri[i], nv - 1);
    if (!(env->Density > 0) || !(env->Viscosity > 0) || !(env->Gravity > 0) || !(env->Depth >= 0)
        || !all_finite(&env->Density, 4))
        return fail(MC_E_ARG, "The water needs a positive density, viscosity and gravity and a depth of 0 or more.");
    Hull b = { .nv = nv, .nt = nt, .rho = env->Density, .nu = env->Viscosity, .g = env->Gravity,
               .xmin = HUGE_VAL, .zmin = HUGE_VAL, .xmax = -HUGE_VAL, .zmax = -HUGE_VAL };
    for (int i = 0; i < nv; i++) {
        b.xmin = fmin(b.xmin, xyz[3 * i]); b.xmax = fmax(b.xmax, xyz[3 * i]); b.ymax = fmax(b.ymax, xyz[3 * i + 1]);
        b.zmin = fmin(b.zmin, xyz[3 * i + 2]); b.zmax = fmax(b.zmax, xyz[3 * i + 2]);
    }
    if (!(b.xmax > b.xmin) || !(b.zmax > b.zmin)) return fail(MC_E_GEOM, "The mesh has no length or no height.");
    Hull *h = malloc(sizeof *h);
    b.xyz = malloc(sizeof(double) * 3 * (size_t)nv);
    b.tri = malloc(sizeof(int) * 3 * (size_t)nt);
    if (!h || !b.xyz || !b.tri) {
        free(h); free(b.xyz); free(b.tri);
        return fail(MC_E_NOMEM, "Out of memory for the hull.");
    }
    memcpy(b.xyz, xyz, sizeof(double) * 3 * (size_t)nv);
    memcpy(b.tri, tri, sizeof(int) * 3 * (size_t)nt);
    *h = b;
    *hull = h;
    return MC_OK;
}

MC_API void mc_hull_destroy(void *hull)
{
    Hull *h = hull;
    if (h) { free(h->xyz); free(h->tri); free(h); }
}

MC_API int mc_hull_vertex_count(void *hull) { return hull ? ((Hull *)hull)->nv : -1; }

/* Bisects the waterline height for a full-hull displacement of mass/density (per demihull). */
MC_API int mc_hull_float_to_mass(void *hull, double mass, double *waterline)
{
    Hull *h = hull;
    Wet w;
    TRY(check_hull(h, 0));
    if (!waterline) return fail(MC_E_ARG, "The waterline output pointer is null.");
    if (!(mass > 0) || !isfinite(mass)) return fail(MC_E_ARG, "The mass must be a positive number of kg.");
    wet_sums(h, h->xyz, h->zmax, &w);
    if (h->rho * w.vol < mass)
        return fail(MC_E_NOSOLN, "The hull cannot float %.1f kg: submerged to its top it holds at most %.1f kg.",
                    mass, h->rho * w.vol);
    double lo = h->zmin, hi = h->zmax;
    for (int i = 0; i < 80 && hi - lo > 1e-10 * (h->zmax - h->zmin); i++) {
        wet_sums(h, h->xyz, 0.5 * (lo + hi), &w);
        if (h->rho * w.vol < mass) lo = 0.5 * (lo + hi); else hi = 0.5 * (lo + hi);
    }
    h->zw = *waterline = 0.5 * (lo + hi);
    h->has_wl = 1;
    rest_compute(h);
    return MC_OK;
}

MC_API int mc_hull_set_waterline(void *hull, double z)
{
    Hull *h = hull;
    TRY(check_hull(h, 0));
    if (!isfinite(z)) return fail(MC_E_ARG, "The waterline height is not a finite number.");
    h->zw = z;
    h->has_wl = 1;
    rest_compute(h);
    return MC_OK;
}

MC_API int mc_hull_set_form(void *hull, int form)
{
    Hull *h = hull;
    TRY(check_hull(h, 0));
    if (form < 0 || form > 2)
        return fail(MC_E_ARG, "Unknown hull form %d (0 automatic, 1 planing, 2 displacement).", form);
    h->form = form;
    rest_compute(h);
    return MC_OK;
}

MC_API int mc_hull_set_catamaran(void *hull, double separation)
{
    Hull *h = hull;
    TRY(check_hull(h, 0));
    if (!(separation >= 0) || !isfinite(separation))
        return fail(MC_E_ARG, "The catamaran spacing must be 0 or more metres.");
    h->sep = separation;
    return MC_OK;
}

MC_API int mc_hull_finalise(void *hull, double lcg, double vcg)
{
    Hull *h = hull;
    TRY(check_hull(h, 0));
    if (!h->has_wl) return fail(MC_E_STATE, "The hull has no waterline yet: float it to a mass or set the waterline.");
    if (!isfinite(lcg) || !isfinite(vcg)) return fail(MC_E_ARG, "The centre of gravity is not finite.");
    rest_compute(h);
    if (!h->r.ok) return fail(MC_E_GEOM, "Nothing of the hull is below the waterline z = %.4f m.", h->zw);
    h->lcg = lcg; h->vcg = vcg;
    h->finalised = 1;
    return MC_OK;
}

MC_API int mc_hull_hydrostatics(void *hull, McHydro *o)
{
    const Hull *h = hull;
    TRY(check_hull(h, 0));
    const Rest *r = &h->r;
    if (!o) return fail(MC_E_ARG, "The hydrostatics record is null.");
    CHECK_SIZE(o, "hydrostatics");
    if (!h->has_wl) return fail(MC_E_STATE, "The hull has no waterline yet: float it to a mass or set the waterline.");
    if (!r->ok) return fail(MC_E_GEOM, "Nothing of the hull is below the waterline z = %.4f m.", h->zw);
    *o = (McHydro){ .StructSize = o->StructSize, .PlaningForm = r->planing, .WaterlineZ = h->zw,
                    .Displacement = r->vol, .Mass = h->rho * r->vol, .LengthWl = r->lwl, .BeamWl = r->bwl,
                    .Draft = r->draft, .WettedArea = r->wetted, .WaterplaneArea = r->awp, .Cb = r->cb,
                    .LcbX = r->lcb, .VcbZ = r->vcb, .DeadriseDeg = r->deadrise, .HasTransom = r->transom,
                    .BeamTransom = r->btransom,
                    .LcgX = h->finalised ? h->lcg : r->lcb,     /* before finalise: the callers' default CG */
                    .VcgZ = h->finalised ? h->vcg : h->zw };
    return MC_OK;
}

/* ---------------------------------------------------------------- speed point */

typedef struct {
    const Hull *h;
    double V, wp, W;                /* speed, planing weight, weight per hull */
    double *v, z0, z1;              /* the mesh rotated by the current trim (no heave) and its z range */
} Run;

typedef struct { double B, xB, D, xD, S, Lw, heave, resid; int iters, status; } State;

/* 0 for a displacement form; for a planing form a smoothstep from Fn_vol 1 to 3. */
static double planing_weight(const Hull *h, double V)
{
    double s = clampd((V / sqrt(h->g * cbrt(h->r.vol)) - 1.0) / 2.0, 0, 1);
    return h->r.planing ? s * s * (3 - 2 * s) : 0;
}

/* Savitsky's planing lift on the waterline beam at the wetted length Lw, times the weight wp. */
static double planing_lift(const Hull *h, double V, double wp, double trim, double Lw)
{
    double b = h->r.bwl, tau = fmax(trim, 0);
    if (!(wp > 0) || !(tau > 0) || !(V > 0) || !(Lw > 0) || !(b > 0)) return 0;
    double lam = Lw / b, cv = V / sqrt(h->g * b);
    double cl0 = pow(tau, 1.1) * (0.012 * sqrt(lam) + 0.0055 * pow(lam, 2.5) / (cv * cv));
    double clb = cl0 - 0.0065 * fmax(h->r.deadrise, 0) * pow(cl0, 0.6);
    return clb > 0 ? wp * 0.5 * h->rho * V * V * b * b * clb : 0;
}

/* Buoyancy and dynamic lift of the rotated mesh lifted by the heave. */
static void at_heave(const Run *u, double trim, double heave, State *s)
{
    const Hull *h = u->h;
    Wet w;
    wet_sums(h, u->v, h->zw - heave, &w);
    s->heave = heave;
    s->B = h->rho * h->g * w.vol;
    s->xB = w.vol > 0 ? w.mx / w.vol : h->lcg;
    s->Lw = w.nsub ? w.x1 - w.x0 : 0;
    /* planing, the friction acts on Savitsky's wetted bottom: the beam over the wetted length, up to the spray root */
    s->S = fmax(w.area, u->wp * s->Lw * h->r.bwl / cos(rad(h->r.deadrise)));
    s->D = planing_lift(h, u->V, u->wp, trim, s->Lw);
    s->xD = s->D > 0 ? w.x0 + 0.75 * s->Lw : h->lcg;       /* the centroid of mc_planing_load's load */
    s->resid = u->W - s->B - s->D;
}

/* Bow-up pitching moment about the CG at a trim, with the heave bisected for B + D = W between
 * fully submerged and fully emerged. */
static double moment(Run *u, double trim, State *s)
{
    pose(u->h, 0, trim, u->h->xyz, u->h->nv, u->v);
    u->z0 = HUGE_VAL; u->z1 = -HUGE_VAL;
    for (int i = 0; i < u->h->nv; i++) { u->z0 = fmin(u->z0, u->v[3 * i + 2]); u->z1 = fmax(u->z1, u->v[3 * i + 2]); }
    double lo = u->h->zw - u->z1, hi = u->h->zw - u->z0;
    at_heave(u, trim, lo, s);
    s->iters = 0;
    s->status = s->resid > 0 ? 2 : 1;           /* sinks even when fully submerged: bound limited */
    for (int i = 1; i <= 60 && s->status == 1; i++) {
        at_heave(u, trim, 0.5 * (lo + hi), s);
        s->iters = i;
        if (fabs(s->resid) <= 1e-4 * u->W) s->status = 0;
        else if (s->resid < 0) lo = s->heave;
        else hi = s->heave;
    }
    return s->B * (s->xB - u->h->lcg) + s->D * (s->xD - u->h->lcg);
}

MC_API int mc_solve_point(void *hull, double V, const McOpts *opts, McPoint *o)
{
    const Hull *h = hull;
    int edge = 0;
    TRY(check_pose(h, V, 0, 0));
    if (!opts || !o) return fail(MC_E_ARG, "The options or the point record are null.");
    CHECK_SIZE(opts, "options");
    CHECK_SIZE(o, "speed point");
    if (opts->FixedAttitude && (!isfinite(opts->HeaveM) || !isfinite(opts->TrimDeg)))
        return fail(MC_E_ARG, "The fixed heave and trim must be finite.");
    const Rest *r = &h->r;
    Run u = { h, V, planing_weight(h, V), h->rho * r->vol * h->g, malloc(sizeof(double) * 3 * (size_t)h->nv), 0, 0 };
    State s;
    double trim = opts->TrimDeg;
    if (!u.v) return fail(MC_E_NOMEM, "Out of memory for the speed point.");
    if (opts->FixedAttitude) {
        moment(&u, trim, &s);
        at_heave(&u, trim, opts->HeaveM, &s);
        s.iters = 0; s.status = 3;
    } else {
        /* trim in [-1, 8] deg: the highest stable root of the moment (bow-up below it, bow-down above) */
        double hi = 8, mhi = moment(&u, hi, &s), lo = hi, mlo = mhi, m8 = mhi;
        while (lo > -1 && !(mlo > 0 && mhi <= 0)) {
            hi = lo; mhi = mlo;
            mlo = moment(&u, lo -= 0.5, &s);
        }
        if (mlo > 0 && mhi <= 0) {
            for (int i = 0; i < (opts->Iterations > 0 ? opts->Iterations : 40) && hi - lo > 1e-7; i++) {
                double mid = 0.5 * (lo + hi);
                if (moment(&u, mid, &s) > 0) lo = mid; else hi = mid;
            }
            trim = 0.5 * (lo + hi);
        } else {
            trim = fabs(mlo) < fabs(m8) ? -1 : 8;
            edge = 1;
        }
        moment(&u, trim, &s);
    }
    free(u.v);

    /* per hull, then times the hull count; the displacement terms fade with the share of the
     * weight that buoyancy carries, and the wave hump is held at its peak past Fn_L 0.5 */
    int H = h->sep > 0 ? 2 : 1;
    double fnl = V / sqrt(h->g * r->lwl), un = fnl > 0 ? 1 / sq(fnl) : HUGE_VAL, share = clampd(s.B / u.W, 0, 1);
    double rf = 0.5 * h->rho * V * V * s.S * ittc57(V * s.Lw / h->nu);
    double hump = un > 4 ? 4 * un * un * exp(-0.5 * un) : 64 * exp(-2.0);
    double rw = share * h->rho * h->g * r->vol * (r->vol / pow(r->lwl, 3)) * (un < 1e3 ? hump : 0);
    if (H == 2) rw *= 1 + exp(-h->sep / (0.25 * r->lwl));                  /* the demihulls' interference */
    *o = (McPoint){ .StructSize = o->StructSize, .Speed = V, .FnLength = fnl, .FnVolume = V / sqrt(h->g * cbrt(r->vol)),
                    .RFriction = H * rf, .RWave = H * rw, .RViscousPressure = H * share * r->k * rf,
                    .RSectionalPressure = H * s.D * tan(rad(trim)), .HeaveM = s.heave, .TrimDeg = trim,
                    .PlaningWeight = u.wp, .HeaveStatus = s.status, .HeaveInnerIters = s.iters,
                    .HeaveResidN = H * s.resid, .HeaveResidFrac = s.resid / u.W, .TrimAtWindowEdge = edge,
                    .LiftWeightN = H * u.W, .LiftBuoyancyN = H * s.B, .LiftDynamicN = H * s.D,
                    .LiftDynamicDxM = s.D > 0 ? s.xD - h->lcg : 0 };
    o->RTotal = o->RFriction + o->RWave + o->RViscousPressure + o->RSectionalPressure;
    return MC_OK;
}

/* ---------------------------------------------------------------- flow, waves, planing load */

typedef struct { double x, y, z, m; } Src;
typedef struct { Src *s; int n; double dx, eps; } Field;

/* Centreplane sources m = 2 V n_x A of the posed submerged half mesh (lumped, or one per
 * triangle), their double-body images above the waterline, and the catamaran twin's at y = -s. */
static int build_field(const Hull *h, const double *v, double V, int lump, Field *f)
{
    Wet w;
    double zw = h->zw, cell[LUMP_X * LUMP_Z][4] = { { 0 } };
    int nb = 0, copies = h->sep > 0 ? 4 : 2;
    wet_sums(h, v, zw, &w);
    *f = (Field){ NULL, 0, 0, 0.02 * h->r.lwl };
    if (w.nsub == 0) return MC_OK;
    if (!(f->s = malloc(sizeof(Src) * (size_t)(lump ? LUMP_X * LUMP_Z : 2 * h->nt) * copies)))
        return fail(MC_E_NOMEM, "Out of memory for the flow sources.");
    double lx = fmax(w.x1 - w.x0, 1e-9), lz = fmax(zw - w.z0, 1e-9);
    f->dx = lx / LUMP_X;
    for (int k = 0; k < h->nt; k++) {
        double t[2][3][3], n[3], c[3];
        int m = clip(v, h->tri + 3 * k, zw, t);
        for (int j = 0; j < m; j++) {
            double a = tri_geom(t[j], n, c), ms = V * w.sgn * n[0];
            if (!(a > 0)) continue;
            if (!lump) { f->s[nb++] = (Src){ c[0], 0, c[2], ms }; continue; }
            double *q = cell[(int)clampd((c[0] - w.x0) / lx * LUMP_X, 0, LUMP_X - 1) * LUMP_Z
                             + (int)clampd((zw - c[2]) / lz * LUMP_Z, 0, LUMP_Z - 1)];
            q[0] += ms; q[1] += a; q[2] += a * c[0]; q[3] += a * c[2];
        }
    }
    for (int c = 0; lump && c < LUMP_X * LUMP_Z; c++)       /* a lump sits at its area centroid */
        if (cell[c][1] > 0) f->s[nb++] = (Src){ cell[c][2] / cell[c][1], 0, cell[c][3] / cell[c][1], cell[c][0] };
    for (int i = 0; i < nb * (copies - 1); i++) {           /* images, then the twin's sources and images */
        f->s[nb + i] = f->s[i % nb];
        if (i < nb || i >= 2 * nb) f->s[nb + i].z = 2 * zw - f->s[i % nb].z;
        if (i >= nb) f->s[nb + i].y = -h->sep;
    }
    f->n = nb * copies;
    return MC_OK;
}

static void velocity(const Field *f, double V, const double *r, double *u)
{
    u[0] = -V; u[1] = 0; u[2] = 0;
    for (int k = 0; k < f->n; k++) {
        const Src *s = f->s + k;
        double d[3] = { r[0] - s->x, r[1] - s->y, r[2] - s->z };
        double q = d[0] * d[0] + d[1] * d[1] + d[2] * d[2] + f->eps * f->eps, c = s->m / (4 * PI * q * sqrt(q));
        u[0] += c * d[0]; u[1] += c * d[1]; u[2] += c * d[2];
    }
}

/* The source field of the hull posed at (heave, trim); v, if not NULL, receives the posed vertices. */
static int field_at(const Hull *h, double V, double heave, double trim, int lump, double *v, Field *f)
{
    double *p = v ? v : posed(h, heave, trim);
    f->s = NULL;
    if (!p) return MC_E_NOMEM;
    if (v) pose(h, heave, trim, h->xyz, h->nv, v);
    int rc = build_field(h, p, V, lump, f);
    if (!v) free(p);
    return rc;
}

MC_API int mc_hull_posed_vertices(void *hull, double heave, double trim, double *xyz, double *waterline)
{
    const Hull *h = hull;
    TRY(check_pose(h, 0, heave, trim));
    if (!xyz || !waterline) return fail(MC_E_ARG, "An output array is null.");
    pose(h, heave, trim, h->xyz, h->nv, xyz);
    *waterline = h->zw;
    return MC_OK;
}

MC_API int mc_hull_flow_at_vertices(void *hull, double V, double heave, double trim, double *xyz, double *uvw,
                                    double *waterline)
{
    const Hull *h = hull;
    Field f;
    TRY(check_pose(h, V, heave, trim));
    if (!xyz || !uvw || !waterline) return fail(MC_E_ARG, "An output array is null.");
    TRY(field_at(h, V, heave, trim, 1, xyz, &f));
    for (int i = 0; i < h->nv; i++) velocity(&f, V, xyz + 3 * i, uvw + 3 * i);
    free(f.s);
    *waterline = h->zw;
    return MC_OK;
}

MC_API int mc_flow_at_points(void *hull, double V, double heave, double trim, const double *xyz, int n,
                             double *uvw, double *waterline)
{
    const Hull *h = hull;
    Field f;
    TRY(check_pose(h, V, heave, trim));
    if (n < 0 || (n > 0 && (!xyz || !uvw))) return fail(MC_E_ARG, "The points or the velocity array are null.");
    if (!all_finite(xyz, 3L * n)) return fail(MC_E_ARG, "A point coordinate is not finite.");
    TRY(field_at(h, V, heave, trim, 1, NULL, &f));
    for (int i = 0; i < n; i++) velocity(&f, V, xyz + 3 * i, uvw + 3 * i);
    free(f.s);
    if (waterline) *waterline = h->zw;
    return MC_OK;
}

/* Elevation above the waterline, z[j * nx + i] at (xs[i], ys[j]): linear Bernoulli on the
 * double-body flow, plus behind each real source a transverse Kelvin train tapered to the 19.47
 * degree wedge, averaged over the lump's length and depth band so that short waves do not alias. */
MC_API int mc_wave_elevation(void *hull, double V, double heave, double trim, const double *xs, int nx,
                             const double *ys, int ny, double *z, double *waterline)
{
    const Hull *h = hull;
    Field f;
    TRY(check_pose(h, V, heave, trim));
    if (nx < 0 || ny < 0 || (nx > 0 && ny > 0 && (!xs || !ys || !z)) || !waterline)
        return fail(MC_E_ARG, "The grid or its output array is null.");
    if (!all_finite(xs, nx) || !all_finite(ys, ny)) return fail(MC_E_ARG, "A grid coordinate is not finite.");
    *waterline = h->zw;
    if (!(V > 0)) { memset(z, 0, sizeof(double) * (size_t)nx * ny); return MC_OK; }
    TRY(field_at(h, V, heave, trim, 1, NULL, &f));
    double k0 = h->g / (V * V), kb = k0 * h->r.draft / LUMP_Z, tw = tan(rad(19.47));
    double along = sin(0.5 * k0 * f.dx) / (0.5 * k0 * f.dx), band = kb > 1e-6 ? sinh(0.5 * kb) / (0.5 * kb) : 1;
    for (int j = 0; j < ny; j++)
        for (int i = 0; i < nx; i++) {
            double r[3] = { xs[i], ys[j], h->zw }, u[3];
            velocity(&f, V, r, u);
            double e = V / h->g * (u[0] + V);
            for (int k = 0; k < f.n; k++) {
                const Src *s = f.s + k;
                double xi = s->x - xs[i], taper = 1 - sq((ys[j] - s->y) / (fmax(xi, 0) * tw + 1 / k0));
                if (s->z > h->zw || xi <= 0 || taper <= 0) continue;         /* real sources only */
                e += s->m * k0 / (PI * V) * exp(-k0 * (h->zw - s->z)) * band * along
                   * sqrt(2 / (PI * (k0 * xi + 1))) * sin(k0 * xi + PI / 4) * taper;
            }
            z[j * nx + i] = e;
        }
    free(f.s);
    return MC_OK;
}

/* out = { planing weight, lift per hull [N], lift centroid - LCG, aft edge of bin 0 - LCG, bin width,
 * nb line loads [N/m] }: the flat-plate chordwise load over the wetted run, peak forward and zero at
 * the transom. Nothing (*nout = 0) when there is no dynamic lift. */
MC_API int mc_planing_load(void *hull, double V, double heave, double trim, int nb, double *out, int *nout)
{
    const Hull *h = hull;
    Wet w;
    TRY(check_pose(h, V, heave, trim));
    if (!out || !nout || nb < 1) return fail(MC_E_ARG, "The load array is null or asks for no bins.");
    *nout = 0;
    double *v = posed(h, heave, trim), sum = 0, mom = 0;
    if (!v) return MC_E_NOMEM;
    wet_sums(h, v, h->zw, &w);
    free(v);
    double wp = planing_weight(h, V), L = w.nsub ? w.x1 - w.x0 : 0, D = planing_lift(h, V, wp, trim, L), width = L / nb;
    if (!(D > 0)) return MC_OK;
    for (int i = 0; i < nb; i++) {
        double sf = (nb - i - 0.5) / nb;                        /* 0 at the forward end, 1 at the transom */
        out[5 + i] = sqrt((1 - sf) / (sf + 0.02));
        sum += out[5 + i] * width;
        mom += out[5 + i] * width * (w.x0 + (i + 0.5) * width);
    }
    for (int i = 0; i < nb; i++) out[5 + i] *= D / sum;
    out[0] = wp; out[1] = D; out[2] = mom / sum - h->lcg; out[3] = w.x0 - h->lcg; out[4] = width;
    *nout = 5 + nb;
    return MC_OK;
}

/* ---------------------------------------------------------------- propulsion */

typedef struct {
    const Hull *h;
    const McPropCase *c;
    int Z, perhull, planing, disk, ndisk;
    double V, R, hub;
    double *pv, sgn, xwet;          /* virtual disk: posed vertices, their orientation, aftmost wetted x */
    double rest[3], cen[3], ax[3], ang, depth, dist, fit;
} Prop;

static int prop_setup(const Hull *h, const McPropCase *c, int Z, int disk, Prop *p)
{
    TRY(check_hull(h, 1));
    if (!c) return fail(MC_E_ARG, "The propulsion case is null.");
    CHECK_SIZE(c, "propulsion case");
    if (Z && (Z < 2 || Z > 7)) return fail(MC_E_ARG, "The B-series has 2 to 7 blades, not %d.", Z);
    if (c->NProps < 1 || !all_finite(&c->Speed, 4) || !all_finite(&c->W, 3) || !all_finite(&c->HeaveM, 6)
        || c->Speed < 0 || c->ResistanceN < 0)
        return fail(MC_E_ARG, "The propulsion case needs 1+ propellers, finite numbers, and a speed and a "
                              "resistance of 0 or more.");
    *p = (Prop){ .h = h, .c = c, .Z = Z, .V = c->Speed, .R = c->ResistanceN, .hub = c->HubDepthM,
                 .perhull = (int)fmax(1, h->sep > 0 ? c->NProps / 2 : c->NProps), .planing = h->r.planing,
                 .disk = disk || c->TModel == 1 };
    if (!p->disk) return MC_OK;

    /* rest centre: below the lowest point, aft of the mesh's aftmost point at the centre's height */
    double xa = HUGE_VAL, zc = h->zmin - c->DiskZBelowBaseM;
    for (int k = 0; k < 3 * h->nt; k++) {
        const double *u = h->xyz + 3 * h->tri[k], *v = h->xyz + 3 * h->tri[k % 3 == 2 ? k - 2 : k + 1];
        if ((u[2] - zc) * (v[2] - zc) <= 0)
            xa = fmin(xa, u[2] == v[2] ? fmin(u[0], v[0]) : u[0] + (zc - u[2]) / (v[2] - u[2]) * (v[0] - u[0]));
    }
    p->rest[0] = (isfinite(xa) ? xa : h->xmin) - c->DiskXAftM; p->rest[1] = c->DiskYM; p->rest[2] = zc;
    pose(h, c->HeaveM, c->TrimDeg, p->rest, 1, p->cen);
    p->ang = rad(c->ShaftAngleDeg + c->TrimDeg);
    p->ax[0] = -cos(p->ang); p->ax[2] = -sin(p->ang);           /* aft and down, along the slipstream */
    p->ndisk = p->perhull >= 2 && c->DiskYM != 0 ? 2 : 1;
    p->depth = p->hub = h->zw - p->cen[2];
    if (!(p->pv = posed(h, c->HeaveM, c->TrimDeg))) return MC_E_NOMEM;
    Wet w;
    wet_sums(h, p->pv, h->zw, &w);
    p->sgn = w.sgn; p->xwet = w.x0;
    p->dist = HUGE_VAL;
    for (int i = 0; i < 2 * h->nv; i++) {                       /* the half mesh and its mirror */
        const double *q = p->pv + 3 * (i / 2);
        if (q[2] <= h->zw)
            p->dist = fmin(p->dist, sqrt(sq(q[0] - p->cen[0]) + sq((i % 2 ? -q[1] : q[1]) - p->cen[1])
                                         + sq(q[2] - p->cen[2])));
    }
    p->fit = fmax(0, 2 * fmin(p->depth, p->dist) / 1.05);
    return MC_OK;
}

/* Disk pressure at r per newton of the hull's propeller thrust: a smoothed pressure dipole along
 * the slipstream (suction ahead), with its image in the free surface of the same sign (a rigid
 * lid) or of the opposite sign (zero pressure). */
static void disk_kp(const Prop *p, double R, const double *r, double *rigid, double *zero)
{
    *rigid = *zero = 0;
    for (int k = 0; k < 2 * p->ndisk; k++) {
        int img = k % 2;
        double d[3] = { r[0] - p->cen[0], r[1] - (k / 2 ? -p->cen[1] : p->cen[1]),
                        r[2] - (img ? 2 * p->h->zw - p->cen[2] : p->cen[2]) };
        double q = d[0] * d[0] + d[1] * d[1] + d[2] * d[2] + 0.25 * R * R;
        double kp = (p->ax[0] * d[0] + (img ? -p->ax[2] : p->ax[2]) * d[2]) / (4 * PI * q * sqrt(q) * p->ndisk);
        *rigid += kp;
        *zero += img ? -kp : kp;
    }
}

/* The virtual disk's thrust deduction for diameter D: the force of its pressure on the wetted hull
 * (transom faces left out), per newton of thrust; fills the disk block of o. */
static double disk_t(const Prop *p, double D, McPropPoint *o)
{
    const Hull *h = p->h;
    double R = 0.5 * D, F[2][3] = { { 0 } }, M[2] = { 0 }, excl = 0, gz = h->vcg + p->c->HeaveM;
    for (int k = 0; k < h->nt; k++) {
        double t[2][3][3], n[3], c[3];
        int m = clip(p->pv, h->tri + 3 * k, h->zw, t);
        for (int j = 0; j < m; j++) {
            double a = tri_geom(t[j], n, c), na[3] = { 0.5 * p->sgn * n[0], 0.5 * p->sgn * n[1], 0.5 * p->sgn * n[2] };
            if (!(a > 0)) continue;
            if (h->r.transom && fabs(na[0]) > 0.7 * a && c[0] < p->xwet + 0.02 * h->r.lwl) { excl += 2 * a; continue; }
            for (int side = -1; side <= 1; side += 2) {
                double r[3] = { c[0], side * c[1], c[2] }, kp[2];
                disk_kp(p, R, r, &kp[0], &kp[1]);
                for (int s = 0; s < 2; s++) {
                    F[s][0] -= kp[s] * na[0]; F[s][1] -= kp[s] * side * na[1]; F[s][2] -= kp[s] * na[2];
                    M[s] += kp[s] * ((r[2] - gz) * na[0] - (r[0] - h->lcg) * na[2]);   /* bow up */
                }
            }
        }
    }
    int s = p->planing;             /* a planing hull's free surface: zero pressure */
    o->TRigid = -F[0][0]; o->TZero = -F[1][0]; o->TX = -F[s][0]; o->TIncl = 1 - cos(p->ang);
    o->FnH = p->depth > 0 ? p->V / sqrt(h->g * p->depth) : NAN;
    o->DfzPerT = F[s][2]; o->DmyPerT = M[s]; o->TransomExcludedM2 = excl;
    o->DiskDFitM = p->fit; o->HubDepthUsedM = p->depth;
    o->DiskCentreX = p->cen[0]; o->DiskCentreY = p->cen[1]; o->DiskCentreZ = p->cen[2];
    o->DiskAxisX = p->ax[0]; o->DiskAxisY = p->ax[1]; o->DiskAxisZ = p->ax[2];
    o->FactorsFlags = (R > p->depth ? FF_EMERGED : 0) | (o->FnH > 0.5 && o->FnH < 2 ? FF_TRANSITION : 0)
                    | (R > p->dist ? FF_INTERSECTS : p->dist - R < 0.05 * R ? FF_CLEARANCE : 0);
    return o->TX + o->TIncl;
}

/* w, t and eta_R into o: given, Blount-Fox (planing), Holtrop twin screw, open stern or single
 * screw; tdisk is the virtual disk's t, NaN without one. */
static void factors(const Prop *p, double D, double PD, double ear, double tdisk, McPropPoint *o)
{
    const Rest *r = &p->h->r;
    double cb = r->cb, lcb = 100 * (r->lcb - r->xmid) / r->lwl, w = p->c->W, t = p->c->T, e = p->c->EtaR;
    double cv = (1 + r->k) * ittc57(p->V * r->lwl / p->h->nu), dbt = D / sqrt(r->bwl * r->draft);
    int method = 5, flags = o->FactorsFlags & ~(FF_OUTSIDE | FF_CLAMPED);
    if (p->c->EstimateFactors) {
        if (p->planing) {
            double f = p->V / sqrt(p->h->g * cbrt(r->vol));
            if (f < 1 || f > 4) flags |= FF_OUTSIDE;
            f = clampd(f, 1, 4);
            method = 3; w = 0.02 + 0.01 * (f - 1); t = 0.04 + 0.02 * (f - 1); e = 0.95;
        } else if (p->perhull >= 2) {
            method = 2; w = 0.3095 * cb + 10 * cv * cb - 0.23 * dbt; t = 0.325 * cb - 0.1885 * dbt;
            e = 0.9737 + 0.111 * (cb - 0.0225 * lcb) - 0.06325 * PD;
        } else if (p->c->OpenStern) {
            method = 4; w = 0.3 * cb + 10 * cv * cb - 0.1; t = 0.1; e = 0.98;
        } else {
            method = 1; w = 0.5 * cb - 0.05; t = 0.6 * w; e = 0.9922 - 0.05908 * ear + 0.07424 * (cb - 0.0225 * lcb);
        }
        if (!isnan(tdisk)) { method = 6; t = tdisk; }
        if (w != clampd(w, 0, 0.6) || t != clampd(t, 0, 0.5) || e != clampd(e, 0.85, 1.15)) flags |= FF_CLAMPED;
        w = clampd(w, 0, 0.6); t = clampd(t, 0, 0.5); e = clampd(e, 0.85, 1.15);
    }
    o->W = w; o->T = t; o->EtaR = e; o->FactorsMethod = method; o->FactorsFlags = flags;
}

/* Open water linear in J, B-series-like (not the Wageningen polynomials); the torque is fitted so
 * that the best efficiency runs from about 0.53 at P/D 0.5 to 0.72 at P/D 1.4. */
static double kt_of(double J, double PD, double ear)
{
    return (0.5 * PD - 0.05) * (1 + 0.1 * (ear - 0.55)) * (1 - J / (1.05 * PD + 0.05));
}

static double kq_of(double J, double PD, double ear, int Z)
{
    return 0.072 * PD * PD * (1 + 0.25 * (ear - 0.55)) * (1 + 0.03 * (Z - 4)) * (1 - J / (1.05 * PD + 0.15));
}

/* p0 + rho g h - pv at the hub; the thrust per propeller; Keller's least blade area; the series' blade areas */
static double sigma_p(const Prop *p) { return 101325.0 + p->h->rho * p->h->g * p->hub - 1700.0; }
static double thrust1(const Prop *p, double t) { return p->R / ((1 - t) * p->c->NProps); }
static double keller(const Prop *p, double D, double T1) { return (1.3 + 0.3 * p->Z) * T1 / (sigma_p(p) * D * D)
                                                                  + p->c->KellerK; }
static double ear_max(int Z) { static const double m[6] = { 0.38, 0.80, 1.00, 1.05, 0.80, 0.85 }; return m[Z - 2]; }
static double ear_min(int Z) { static const double m[6] = { 0.30, 0.35, 0.40, 0.45, 0.50, 0.55 }; return m[Z - 2]; }

/* Every field NaN or zero, except the blade count. */
static void blank(McPropPoint *o, int Z)
{
    CLEAR(o);
    o->Blades = Z;
    for (double *d = &o->DiameterM; d <= &o->DiskAxisZ; d++) *d = NAN;
}

/* The rest of an operating point from D, P/D, EAR, J and the factors already in o: thrust per
 * propeller, torque per shaft, power of all the propellers. */
static void finish(const Prop *p, double D, double PD, double ear, double J, McPropPoint *o)
{
    double rho = p->h->rho, VA = p->V * (1 - o->W), T1 = thrust1(p, o->T), n = VA / (J * D);
    o->DiameterM = D; o->PitchRatio = PD; o->Ear = ear; o->J = J; o->Rpm = 60 * n;
    o->Kt = kt_of(J, PD, ear); o->Kq = kq_of(J, PD, ear, p->Z); o->Eta0 = J * o->Kt / (2 * PI * o->Kq);
    o->ThrustN = T1; o->VAdvance = VA;
    o->TorqueNm = o->Kq * rho * n * n * pow(D, 5) / o->EtaR;
    o->PowerW = p->c->NProps * 2 * PI * n * o->TorqueNm;
    o->KellerEar = keller(p, D, T1);
    o->Sigma07 = sigma_p(p) / (0.5 * rho * (VA * VA + sq(0.7 * PI * n * D)));
    o->Rn075 = 2.073 * ear * D / p->Z * sqrt(VA * VA + sq(0.75 * PI * n * D)) / p->h->nu;
    o->Flags |= (ear < o->KellerEar ? F_KELLER : 0) | (o->Rn075 < 2e6 ? F_LOW_RN : 0);
}

static int check_point(McPropPoint *o)
{
    if (!o) return fail(MC_E_ARG, "The propeller record is null.");
    CHECK_SIZE(o, "propeller");
    return MC_OK;
}

MC_API int mc_prop_operate(void *hull, const McPropCase *c, int Z, double D, double PD, double ear, McPropPoint *o)
{
    Prop p;
    TRY(check_point(o));
    if (!(D > 0) || !(PD > 0) || !(ear > 0) || !isfinite(D + PD + ear))
        return fail(MC_E_ARG, "The diameter, pitch ratio and blade area ratio must be positive.");
    TRY(prop_setup(hull, c, Z, 0, &p));
    blank(o, Z);
    o->DiameterM = D; o->PitchRatio = PD; o->Ear = ear;
    factors(&p, D, PD, ear, p.disk ? disk_t(&p, D, o) : NAN, o);
    free(p.pv);
    double VA = p.V * (1 - o->W), T1 = thrust1(&p, o->T), lo = 0.05, hi = 1.05 * PD + 0.05;
    o->ThrustN = T1; o->VAdvance = VA; o->KellerEar = keller(&p, D, T1);
    if (p.disk && D > p.fit) o->Flags |= F_DISK_MISFIT;
    if (!(VA > 0) || !(T1 > 0)) { o->Flags |= F_INFEASIBLE; return MC_OK; }
    double target = T1 / (p.h->rho * D * D * VA * VA);          /* Kt/J^2, which falls with J */
    if (hi <= lo || kt_of(lo, PD, ear) / (lo * lo) < target) {
        o->Flags |= F_INFEASIBLE | F_SEARCH_BOUND;             /* the root lies below J = 0.05 */
        return MC_OK;
    }
    for (int i = 0; i < 100; i++) {
        double J = 0.5 * (lo + hi);
        if (kt_of(J, PD, ear) / (J * J) > target) lo = J; else hi = J;
    }
    finish(&p, D, PD, ear, 0.5 * (lo + hi), o);
    return MC_OK;
}

/* One design candidate at n rev/s and diameter D: 0 if usable, else the flag saying why not. The
 * blade area is Keller's within the series' range; the pitch gives the thrust. */
static int candidate(const Prop *p, double n, double D, double dmax, int check_j, McPropPoint *o)
{
    double lo = 0.5, hi = 1.4, td = NAN;
    blank(o, p->Z);
    if (dmax > 0 && D > dmax * (1 + 1e-9)) return F_D_LIMIT;
    if (p->disk && D > p->fit) return F_DISK_MISFIT;
    if (p->disk) td = disk_t(p, D, o);
    factors(p, D, 1.0, 0.55, td, o);
    double T1 = thrust1(p, o->T), J = p->V * (1 - o->W) / (n * D), target = T1 / (p->h->rho * n * n * pow(D, 4));
    double kel = keller(p, D, T1), ear = clampd(kel, ear_min(p->Z), ear_max(p->Z));
    if (check_j && (J < 0.05 || J > 1.8)) return F_SEARCH_BOUND;
    if (kel > ear_max(p->Z)) return F_KELLER_SERIES;
    if (!(T1 > 0) || kt_of(J, lo, ear) > target || kt_of(J, hi, ear) < target) return F_NO_PITCH;
    for (int i = 0; i < 60; i++)                                /* Kt rises with P/D */
        if (kt_of(J, 0.5 * (lo + hi), ear) < target) lo = 0.5 * (lo + hi); else hi = 0.5 * (lo + hi);
    factors(p, D, 0.5 * (lo + hi), ear, td, o);
    finish(p, D, 0.5 * (lo + hi), ear, J, o);
    return 0;
}

/* The least-power candidate over J = 0.05-1.8 in steps of 0.01: at a fixed rpm (D from J, plus
 * D = dmax when a limit is set) or at a fixed diameter (rpm from J, when rpm is 0). */
static int design(void *hull, const McPropCase *c, int Z, double rpm, double dmax, McPropPoint *o)
{
    Prop p;
    McPropPoint cur = { .StructSize = sizeof cur }, best = { .StructSize = sizeof best };
    int rc, have = 0, why = 0, fixed_d = !(rpm > 0);
    TRY(check_point(o));
    TRY(prop_setup(hull, c, Z, 0, &p));
    for (int k = 0; k <= 175 + (dmax > 0 && !fixed_d); k++) {
        double J = 0.05 + 0.01 * k, D = dmax, n = rpm / 60;
        if (k == 176) {
            rc = candidate(&p, n, dmax, dmax, 1, &cur);
        } else if (fixed_d) {
            factors(&p, D, 1.0, 0.55, NAN, &cur);
            rc = candidate(&p, p.V * (1 - cur.W) / (J * D), D, dmax, 0, &cur);
        } else {
            for (int it = 0; it < 3; it++) {                    /* the wake fraction may depend on D */
                D = p.V * (1 - (it ? cur.W : 0)) / (n * J);
                factors(&p, D, 1.0, 0.55, NAN, &cur);
            }
            rc = candidate(&p, n, p.V * (1 - cur.W) / (n * J), dmax, 0, &cur);
        }
        why |= rc & (F_KELLER_SERIES | F_NO_PITCH | F_DISK_MISFIT);
        if (!rc && isfinite(cur.PowerW) && (!have || cur.PowerW < best.PowerW)) { best = cur; have = 1; }
    }
    free(p.pv);
    blank(o, Z);
    if (!have) {
        o->Flags = F_INFEASIBLE | why;
        o->DiameterM = dmax > 0 ? dmax : NAN;
        return MC_OK;
    }
    best.StructSize = o->StructSize;
    *o = best;
    if (o->J < 0.05 + 1e-6 || o->J > 1.8 - 1e-6) o->Flags |= F_SEARCH_BOUND;
    if (dmax > 0 && o->DiameterM >= 0.995 * dmax) o->Flags |= F_D_LIMIT;
    if (o->PitchRatio < 0.505 || o->PitchRatio > 1.395) o->Flags |= F_PITCH_BOUND;
    if (o->Ear > 0.97 * ear_max(Z)) o->Flags |= F_EAR_BOUND;   /* cavitation, not efficiency, sets it */
    return MC_OK;
}

MC_API int mc_prop_design_rpm(void *hull, const McPropCase *c, int Z, double rpm, double dmax, McPropPoint *o)
{
    if (!(rpm > 0) || !isfinite(rpm) || !(dmax >= 0) || !isfinite(dmax))
        return fail(MC_E_ARG, "The rpm must be positive and the largest diameter 0 (no limit) or more.");
    return design(hull, c, Z, rpm, dmax, o);
}

MC_API int mc_prop_design_diameter(void *hull, const McPropCase *c, int Z, double dmax, McPropPoint *o)
{
    if (!(dmax > 0) || !isfinite(dmax)) return fail(MC_E_ARG, "The diameter must be positive.");
    return design(hull, c, Z, 0, dmax, o);
}

/* The disk pressure per newton of thrust at posed-frame points, and the disk's rest centre. */
MC_API int mc_prop_disk_pressure(void *hull, const McPropCase *c, double D, const double *xyz, int n, double *kp,
                                 double *centre)
{
    Prop p;
    if (!(D > 0) || !isfinite(D)) return fail(MC_E_ARG, "The diameter must be positive.");
    if (n < 0 || (n > 0 && (!xyz || !kp)) || !centre) return fail(MC_E_ARG, "The points or the outputs are null.");
    if (!all_finite(xyz, 3L * n)) return fail(MC_E_ARG, "A point coordinate is not finite.");
    TRY(prop_setup(hull, c, 0, 1, &p));
    for (int i = 0; i < n; i++) {
        double rigid, zero;
        disk_kp(&p, 0.5 * D, xyz + 3 * i, &rigid, &zero);
        kp[i] = p.planing ? zero : rigid;
    }
    memcpy(centre, p.rest, sizeof p.rest);
    free(p.pv);
    return MC_OK;
}

/* The hull's potential flow across the propeller disc at the posed rest centre, as fractions of
 * the speed; point k = i * nth + j at radius i and angle j (from +z towards +y). */
MC_API int mc_propeller_wake(void *hull, double V, double heave, double trim, const double *cref, double dhub,
                             double dprop, int nr, int nth, int local, double *axial, double *radial,
                             double *tangential, McWake *wk)
{
    const Hull *h = hull;
    double c[3], sw = 0, sa = 0, sr = 0, st = 0, amin = HUGE_VAL, amax = -HUGE_VAL;
    int bad = 0;
    Field f;
    TRY(check_pose(h, V, heave, trim));
    if (!(V > 0)) return fail(MC_E_ARG, "The wake needs a positive speed.");
    if (!cref || !all_finite(cref, 3) || !(dhub >= 0) || !(dprop > dhub) || !isfinite(dprop) || nr < 2 || nth < 3)
        return fail(MC_E_ARG, "The disc needs a finite centre, 0 <= hub < diameter, 2+ radii and 3+ angles.");
    if (!axial || !radial || !tangential || !wk) return fail(MC_E_ARG, "An output array is null.");
    CHECK_SIZE(wk, "wake");
    TRY(field_at(h, V, heave, trim, !local, NULL, &f));
    pose(h, heave, trim, cref, 1, c);
    for (int k = 0; k < nr * nth; k++) {
        double r = 0.5 * dhub + 0.5 * (dprop - dhub) * (k / nth) / (nr - 1), th = 2 * PI * (k % nth) / nth, u[3];
        double pt[3] = { c[0], c[1] + r * sin(th), c[2] + r * cos(th) };
        velocity(&f, V, pt, u);
        axial[k] = -u[0] / V;
        radial[k] = (u[1] * sin(th) + u[2] * cos(th)) / V;
        tangential[k] = (u[1] * cos(th) - u[2] * sin(th)) / V;
        bad |= !isfinite(axial[k]) || !isfinite(radial[k]) || !isfinite(tangential[k]);
        sw += r; sa += r * axial[k]; sr += sq(radial[k]); st += sq(tangential[k]);
        amin = fmin(amin, axial[k]); amax = fmax(amax, axial[k]);
    }
    free(f.s);
    *wk = (McWake){ .StructSize = wk->StructSize, .MeanAxial = sa / sw, .AxialMin = amin, .AxialMax = amax,
                    .NonUniformity = (amax - amin) / (sa / sw), .RadialRms = sqrt(sr / (nr * nth)),
                    .SwirlRms = sqrt(st / (nr * nth)), .CentreX = c[0], .CentreY = c[1], .CentreZ = c[2],
                    .WaterlineZ = h->zw, .Flags = (c[2] + 0.5 * dprop > h->zw ? 1 : 0) | (bad ? 2 : 0) };
    return MC_OK;
}
