-- Stand-in for the service archive of the other program "MANAJEMEN SERVIS"
-- (ZentaTia\MANAJEMEN SERVIS\program-servis-local.db, table servis_lokal), which is not here.
-- Columns: those ServisLocal.OpenFrom selects; payload_json fields: those ServisLocal.TahapDari reads.
-- Make the .db:  sqlite3 program-servis-local.db < stubs/servis/program-servis-local.sql
-- and write its full path into ms_servis_db.txt in Db.Dir.
-- Stages it gives: 3 MASUK, 5 ANALISA, 2 PENGERJAAN, 4 closed (LUNAS, BERHASIL, GAGAL, ditolak).
CREATE TABLE servis_lokal (
  id INTEGER PRIMARY KEY,
  no_nota TEXT, local_id TEXT, jenis TEXT, merk TEXT, type TEXT, kerusakan TEXT, status TEXT,
  teknisi_name TEXT, tanggal_masuk TEXT, nomer_kasus TEXT,
  soc_type TEXT, storage_type TEXT, storage_bga TEXT, ramrom TEXT, ram TEXT, rom TEXT,
  usb_type TEXT, display_panel TEXT, nama_pemilik TEXT, total_biaya TEXT, estimasi_biaya TEXT,
  payload_json TEXT, cloud_doc_id TEXT
);
INSERT INTO servis_lokal (id, no_nota, local_id, jenis, merk, type, kerusakan, status, teknisi_name, tanggal_masuk,
  nomer_kasus, soc_type, storage_type, storage_bga, ramrom, ram, rom, usb_type, display_panel, nama_pemilik,
  total_biaya, estimasi_biaya, payload_json, cloud_doc_id) VALUES
-- MASUK: baru diterima, belum ada analisa
(1, 'SRV-2405-001', 'L-0001', 'LAPTOP', 'Lenovo', 'ThinkPad T480', 'Mati total, tidak ada arus saat charger dicolok', '',
  'Budi', '2024-05-02 09:15:00', 'K-101', 'Intel i5-8250U', 'NVMe', '', '', '8GB', '256GB', 'USB-C', 'FHD IPS', 'Andi Saputra',
  '', '350000', '', ''),
(2, '', 'L-0002', 'HP', 'Xiaomi', 'Redmi Note 8', 'Bootloop setelah update', 'DRAFT',
  '', '2024-05-03 13:40:00', '', 'Snapdragon 665', 'eMMC', '', '4/64', '', '', 'USB-C', 'IPS LCD', 'Siti Rahma',
  '', '', '', ''),
(3, 'SRV-2405-003', 'L-0003', 'HP', 'Oppo', 'A5s', 'Lem LCD', 'DISETUJUI',
  'Rudi', '2024-05-04 10:00:00', '', 'Helio P35', 'eMMC', '', '3/32', '', '', 'Micro USB', '', 'Dewi Lestari',
  '', '75000', '{"konsumenKonfirmasiStatus":"setuju"}', ''),
-- ANALISA: status analisa, menunggu konsumen, catatan analisa, pengukuran, komplain
(4, 'SRV-2405-004', 'L-0004', 'LAPTOP', 'ASUS', 'VivoBook X441UA', 'Tidak bisa charging, LED charger mati', 'ANALISA',
  'Budi', '2024-05-05 11:20:00', 'K-104', 'Intel i3-6006U', 'SSD SATA', '', '', '4GB', '1TB', '', 'HD TN', 'Joko Widodo',
  '', '', '', ''),
(5, 'SRV-2405-005', 'L-0005', 'LAPTOP', 'Acer', 'Aspire 3 A314-32', 'Layar gelap, suara masuk', '',
  'Rudi', '2024-05-06 08:45:00', '', 'Celeron N4000', 'eMMC', '', '', '4GB', '500GB', '', 'HD', 'Rina Marlina',
  '', '450000', '{"konsumenKonfirmasiStatus":"pending","analisaTeknisi":"Backlight mati, sekring F2 putus"}', ''),
(6, 'SRV-2405-006', 'L-0006', 'LAPTOP', 'HP', '14-bs0xx', 'Mati total', '',
  'Budi', '2024-05-07 14:05:00', '', 'Intel i3-6006U', 'HDD', '', '', '4GB', '500GB', '', 'HD', 'Agus Salim',
  '', '', '{"analisaTeknisi":"IC charger BQ24780 short ke ground, jalur 19V drop"}', ''),
(7, 'SRV-2405-007', 'L-0007', 'LAPTOP', 'Lenovo', 'ThinkPad X240', 'Tidak tampil gambar', '',
  'Rudi', '2024-05-08 09:30:00', '', 'Intel i5-4300U', 'SSD SATA', '', '', '8GB', '128GB', '', 'HD', 'Fajar Nugroho',
  '', '', '{"pengukuranAnalisa":{"PP3V3_S5":"0,2 V","updatedAt":"2024-05-08T10:00:00"}}', ''),
(8, 'SRV-2405-008', 'L-0008', 'HP', 'Samsung', 'Galaxy A10 SM-A105F', 'Sinyal hilang lagi setelah servis', 'KOMPLAIN',
  'Budi', '2024-05-09 16:10:00', 'K-108', 'Exynos 7884', 'eMMC', '153', '2/32', '', '', 'Micro USB', 'PLS LCD', 'Nur Aini',
  '', '', '', ''),
-- PENGERJAAN: catatan pengerjaan atau item pengerjaan
(9, 'SRV-2405-009', 'L-0009', 'LAPTOP', 'Lenovo', 'IdeaPad 330-14IKB', 'Mati total setelah kena air', '',
  'Rudi', '2024-05-10 10:25:00', 'K-109', 'Intel i3-8130U', 'HDD', '', '', '4GB', '1TB', '', 'HD', 'Hendra Gunawan',
  '', '650000', '{"konsumenKonfirmasiStatus":"setuju","pengerjaanTeknisi":"Pengerjaan sesuai analisa\nGanti IC power PU301, ukur ulang jalur 3V/5V"}', ''),
(10, 'SRV-2405-010', 'L-0010', 'HP', 'Xiaomi', 'Redmi 9', 'Tidak bisa dicas', 'DISETUJUI',
  'Budi', '2024-05-11 15:00:00', '', 'Helio G80', 'eMMC', '', '4/64', '', '', 'Micro USB', '', 'Yuli Astuti',
  '', '120000', '{"pengerjaanItemsJson":"[{\"item\":\"Ganti konektor charger\"}]"}', ''),
-- Selesai / gagal: tidak tampil di tab SERVIS
(11, 'SRV-2404-011', 'L-0011', 'LAPTOP', 'Dell', 'Inspiron 3467', 'Keyboard rusak', 'LUNAS',
  'Rudi', '2024-04-20 09:00:00', '', '', '', '', '', '', '', '', '', 'Bambang', '250000', '', '', ''),
(12, 'SRV-2404-012', 'L-0012', 'HP', 'Vivo', 'Y12', 'Ganti baterai', 'BERHASIL',
  'Budi', '2024-04-22 11:00:00', '', '', '', '', '3/64', '', '', '', '', 'Lina', '180000', '', '', ''),
(13, 'SRV-2404-013', 'L-0013', 'LAPTOP', 'ASUS', 'ROG GL553VD', 'GPU artefak', 'GAGAL',
  'Rudi', '2024-04-25 13:00:00', '', '', '', '', '', '', '', '', '', 'Tono', '', '', '', ''),
(14, 'SRV-2404-014', 'L-0014', 'HP', 'Oppo', 'A3s', 'Mati total', '',
  'Budi', '2024-04-28 10:30:00', '', '', '', '', '2/16', '', '', '', '', 'Wati', '', '300000',
  '{"konsumenKonfirmasiStatus":"tolak"}', '');
