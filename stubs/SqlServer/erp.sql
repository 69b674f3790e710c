-- Stand-in for the ERP's own tables (not this project's), with only the columns that MaxEvrakNo's queries name.
-- programid 0
CREATE TABLE CARI_HESAP_HAREKETLERI (cha_tip tinyint, cha_cinsi tinyint, cha_normal_Iade tinyint, cha_evrak_tip tinyint,
    cha_evrakno_seri nvarchar(20), cha_evrakno_sira int);
CREATE TABLE SIPARISLER (sip_tip tinyint, sip_cins tinyint, sip_evrakno_seri nvarchar(20), sip_evrakno_sira int);
CREATE TABLE STOK_HAREKETLERI (sth_tip tinyint, sth_cins tinyint, sth_evraktip tinyint, sth_evrakno_seri nvarchar(20), sth_evrakno_sira int);
-- programid 1
CREATE TABLE PW_001_001_CHAREKET (char_seri nvarchar(20), char_sira int);
CREATE TABLE PW_001_001_SIPARIS (sip_seri nvarchar(20), sip_sira int);
CREATE TABLE PW_001_001_SHAREKET (shar_seri nvarchar(20), shar_sira int);
