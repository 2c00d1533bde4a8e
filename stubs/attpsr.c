/*
 * Stand-in for the tray-rating engine ATTPSR.DLL, which cannot be had here. It exports only the
 * entry points that AttpsrMan calls, and it is a plain tray model of its own, not the engine.
 *
 * TPSR_ calls: IntTrayPrm[0] is the number of points per curve (n); RealTrayPrm[0..3] are the
 * liquid load L, the vapor load V, the liquid density rl and the vapor density rv.
 *   Every curve's liquid points x run evenly from 0 to 2L (a single point: L). With
 *   s = sqrt(rv * (rl - rv)) and f = sqrt(rv / rl), the vapor values are:
 *     jet flood 360s - xf, ultimate capacity 450s - xf, maximum entrainment 330s - xf/2,
 *     downcomer backup 500s - 4xf, maximum pressure drop 420s - 2xf (the upper limits),
 *     weeping 100s + xf/2 and dump 70s + xf/2 (the lower limits).
 *   The combined curve is the lowest upper limit at each point; mechanism gives which one
 *   (1 jet flood, 2 ultimate capacity, 3 entrainment, 4 downcomer backup, 5 pressure drop).
 *   The minimum and maximum weir-load lines stand at L/2 and 3L/2, from vapor 0 to 2V; the range
 *   runs from (L/2, V/2) to (3L/2, 3V/2); the operating point is (L, V).
 *   Summary[0] is the percent of jet flood at the operating point, 100V / (360s - Lf), and
 *   messages[0] is 1 when that percent is over 100. The rest of both arrays is 0.
 *   The result arrays belong to the master object and live until TPSR_DestroyTODMasterObj.
 *
 * ATTPSR_TOD_GEOMETRY: REALINPUT[0] is the tray diameter D, REALINPUT[1] the downcomer area
 * fraction, INTINPUT[0] the number of passes. REALOUTPUT[0] is the tower area pi*D*D/4, [1] the
 * downcomer area, [2] the active area (tower area less two downcomers), [3] the number of passes,
 * [4..24] 0.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#define NCURVES 8   /* jet flood, weeping, ultimate, dump, entrainment, downcomer backup, pressure drop, combined */
#define NPAIRS 7    /* minimum weir L and V, maximum weir L and V, range L and V, operating point */

typedef struct {
    int n;
    double *liquid[NCURVES];
    double *vapor[NCURVES];
    int *mechanism;
    double pairs[NPAIRS][2];
    double summary[125];
    int messages[100];
} Tray;

typedef struct {
    int count;
    Tray **trays;
} Master;

void *TPSR_CreateTODMasterObj(void)
{
    return calloc(1, sizeof(Master));
}

int TPSR_CreateTrayFromTODMasterObj(Master *master)
{
    master->trays = realloc(master->trays, (master->count + 1) * sizeof(Tray *));
    master->trays[master->count] = calloc(1, sizeof(Tray));
    return master->count++;
}

static void free_curves(Tray *tray)
{
    for (int c = 0; c < NCURVES; c++) {
        free(tray->liquid[c]);
        free(tray->vapor[c]);
    }
    free(tray->mechanism);
}

int TPSR_UpdateTrayForTODMasterObj(Master *master, int isecno, int trayId, int *intPrm, double *realPrm)
{
    /* Upper limits: a*s - b*x*f, in the order of the mechanism codes. */
    static const int upper[5] = { 0, 2, 4, 5, 6 };
    static const double a[5] = { 360, 450, 330, 500, 420 }, b[5] = { 1, 1, 0.5, 4, 2 };
    Tray *tray = master->trays[trayId];
    int n = intPrm[0];
    double L = realPrm[0], V = realPrm[1], s = sqrt(realPrm[3] * (realPrm[2] - realPrm[3])), f = sqrt(realPrm[3] / realPrm[2]);

    free_curves(tray);
    tray->n = n;
    /* One element more than n, so that no array is NULL when n is 0. */
    for (int c = 0; c < NCURVES; c++) {
        tray->liquid[c] = calloc(n + 1, sizeof(double));
        tray->vapor[c] = calloc(n + 1, sizeof(double));
    }
    tray->mechanism = calloc(n + 1, sizeof(int));

    for (int i = 0; i < n; i++) {
        double x = n == 1 ? L : 2 * L * i / (n - 1);
        for (int c = 0; c < NCURVES; c++)
            tray->liquid[c][i] = x;
        for (int k = 0; k < 5; k++) {
            double v = a[k] * s - b[k] * x * f;
            tray->vapor[upper[k]][i] = v;
            if (k == 0 || v < tray->vapor[7][i]) {
                tray->vapor[7][i] = v;
                tray->mechanism[i] = k + 1;
            }
        }
        tray->vapor[1][i] = 100 * s + x * f / 2;
        tray->vapor[3][i] = 70 * s + x * f / 2;
    }

    double pairs[NPAIRS][2] = {
        { L / 2, L / 2 }, { 0, 2 * V }, { 3 * L / 2, 3 * L / 2 }, { 0, 2 * V },
        { L / 2, 3 * L / 2 }, { V / 2, 3 * V / 2 }, { L, V }
    };
    memcpy(tray->pairs, pairs, sizeof(pairs));
    memset(tray->summary, 0, sizeof(tray->summary));
    memset(tray->messages, 0, sizeof(tray->messages));
    tray->summary[0] = 100 * V / (360 * s - L * f);
    tray->messages[0] = tray->summary[0] > 100;
    return 1;
}

int TPSR_GetTrayInfoForTODMasterObj(Master *master, int trayId,
    double **TLf, double **TVf, double **TL_weep, double **TV_weep, double **TL_ult, double **TV_ult,
    double **TL_dump, double **TV_dump, double **TL_ent, double **TV_ent, double **TL_dcb, double **TV_dcb,
    double **TL_maxdp, double **TV_maxdp, double **TL_comb, double **TV_comb,
    double **TL_low, double **TV_low, double **TL_high, double **TV_high, double **TL_range, double **TV_range,
    int **mechanism, double **opPt, int *jmax, double **traygeom, int **messages)
{
    Tray *tray = master->trays[trayId];
    double **liquid[NCURVES] = { TLf, TL_weep, TL_ult, TL_dump, TL_ent, TL_dcb, TL_maxdp, TL_comb };
    double **vapor[NCURVES] = { TVf, TV_weep, TV_ult, TV_dump, TV_ent, TV_dcb, TV_maxdp, TV_comb };
    double **pairs[NPAIRS] = { TL_low, TV_low, TL_high, TV_high, TL_range, TV_range, opPt };

    for (int c = 0; c < NCURVES; c++) {
        *liquid[c] = tray->liquid[c];
        *vapor[c] = tray->vapor[c];
    }
    for (int p = 0; p < NPAIRS; p++)
        *pairs[p] = tray->pairs[p];
    *mechanism = tray->mechanism;
    *jmax = tray->n;
    *traygeom = tray->summary;
    *messages = tray->messages;
    return 1;
}

void TPSR_DestroyTODMasterObj(Master *master)
{
    for (int t = 0; t < master->count; t++) {
        free_curves(master->trays[t]);
        free(master->trays[t]);
    }
    free(master->trays);
    free(master);
}

void ATTPSR_TOD_GEOMETRY(int *intInput, double *realInput, int *intOutput, double *realOutput, int *arrInt)
{
    double D = realInput[0], area = M_PI * D * D / 4, downcomer = area * realInput[1];

    memset(realOutput, 0, 25 * sizeof(double));
    realOutput[0] = area;
    realOutput[1] = downcomer;
    realOutput[2] = area - 2 * downcomer;
    realOutput[3] = (double)intInput[0];
}
