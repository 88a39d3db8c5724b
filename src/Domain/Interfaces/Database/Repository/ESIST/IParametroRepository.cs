/*
 * Declares reads and writes of stored parameters: a start date per modeloPlug, written back as an
 * ISO string, plus a healthcheck timestamp.
 */
using System;

namespace AlmeRa.Domain.Interfaces.Database.Repository.ESIST;

public interface IParametroRepository
{
    DateTime ObterDataInicialParaBaixaPlugStorage(string modeloPlug);
    void AtualizarDataInicialParaBaixarXML(string modeloPlug, string dataIso);

    DateTime ObterDataUltimoHealthcheckDravavanControleAlmeRa();
    void RegistrarHealthcheckDravavanControleAlmeRa();
}
