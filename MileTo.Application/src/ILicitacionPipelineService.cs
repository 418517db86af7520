/*
 * Stores, deletes and numbers licitaciones, and links a correlativo to a .qce file path.
 */
using System.Collections.Generic;

namespace MileTo;

public interface ILicitacionPipelineService {
    IReadOnlyList<LicitacionItem> GetAll();
    void Save(LicitacionItem item);
    void Delete(string id);
    string GetNextCorrelativo(int? year = null);
    void LinkQce(string correlativo, string qcePath);
}
