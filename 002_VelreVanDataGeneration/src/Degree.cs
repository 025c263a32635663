/*
 * Enumerates degree codes as bare names; with no explicit values, each takes its zero-based
 * declaration position.
 */
namespace VelreVan.DataGeneration
{
    public enum Degree
    {
        AA, AAS, ABA, AE, AS, BA, BBA, BE, BFA, BN, BS, BSL, BSN, BT, CANP, CER, CMA, CNM, CNP, CNS, CPNP,
        CRN, DBA, DED, DIP, DO, EMT, EMTP, FPNP, HS, JD, MA, MBA, MCE, MD, MDA, MDI, ME, MED, MEE, MFA, MME,
        MS, MSL, MSN, MT, NG, NP, PA, PharmD, PHD, PHE, PHS, PN, RMA, RPH, SEC, TS
    }
}
