CREATE TABLE ArchivoCertificado (
  EmpresaId INTEGER NOT NULL,
  ArchivoCertificadoId INTEGER NOT NULL,
  ArchivoCertificadoError TEXT NOT NULL DEFAULT '',
  ArchivoCertificadoOk INTEGER NOT NULL DEFAULT 0,
  ArchivoCertificadoArchivo BLOB NOT NULL,
  PRIMARY KEY (EmpresaId, ArchivoCertificadoId)
);
CREATE TABLE CertificadosElectronicos (
  EmpresaId INTEGER NOT NULL,
  CertificadoThumbPrint TEXT NOT NULL,
  CertificadoSerialNumber TEXT NOT NULL,
  CertificadoSubject TEXT NOT NULL,
  CertificadoFechaInicio TEXT NOT NULL,
  CertificadoFechaFin TEXT NOT NULL,
  CertificadoActivo INTEGER NOT NULL,
  CertificadoEmisor TEXT NOT NULL,
  CertificadoFechaFinReal TEXT,
  CertificadoAviso INTEGER NOT NULL,
  CertificadoEmpresa INTEGER NOT NULL,
  PRIMARY KEY (EmpresaId, CertificadoThumbPrint)
);
