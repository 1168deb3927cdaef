/* Plain stand-in for the two AcBrElement2dNodeTraverser methods of AutoCAD's acbr20.dbx that the plug-in calls, not AutoCAD.
   `self` is Element2dNodeEnumerator.UnmanagedObject of the managed stand-in: the current node's parameter point (2 doubles),
   then its surface normal (3 doubles). Both return 0 (AcBr::eOk). */
int getParamPoint(const double *self, double *pt2)
{
    pt2[0] = self[0];
    pt2[1] = self[1];
    return 0;
}

int getSurfaceNormal(const double *self, double *v3)
{
    v3[0] = self[2];
    v3[1] = self[3];
    v3[2] = self[4];
    return 0;
}
